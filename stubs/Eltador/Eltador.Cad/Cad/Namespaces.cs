// Stand-in for product namespaces that the plug-in imports without using a type from them; a namespace exists for
// a referencing assembly only when it holds a type, hence one empty marker class each.
namespace Eltador.Cad.Abstractions { public static class NamespaceAnchor { } }
namespace Eltador.Cad.Base { public static class NamespaceAnchor { } }
namespace Eltador.Cad.Interoperability { public static class NamespaceAnchor { } }
namespace Eltador.Cad.Threading { public static class NamespaceAnchor { } }
namespace Eltador.Cad.Utilities.Imaging { public static class NamespaceAnchor { } }
namespace Eltador.Cad.Remote.Logging { public static class NamespaceAnchor { } }
namespace Eltador.Remote { public static class NamespaceAnchor { } }
