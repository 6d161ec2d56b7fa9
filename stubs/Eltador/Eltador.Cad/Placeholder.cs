namespace Eltador.Cad { }
