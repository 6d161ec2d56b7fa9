namespace GlmSharp { }
