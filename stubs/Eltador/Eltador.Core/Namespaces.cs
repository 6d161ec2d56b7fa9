// Stand-in for product namespaces that the plug-in imports without using a type from them; a namespace exists for
// a referencing assembly only when it holds a type, hence one empty marker class each.
namespace Eltador.Base { public static class NamespaceAnchor { } }
namespace Eltador.Utils { public static class NamespaceAnchor { } }
namespace Eltador.Exceptions.Developer { public static class NamespaceAnchor { } }
namespace Eltador.Menu { public static class NamespaceAnchor { } }
namespace Eltador.Reporting { public static class NamespaceAnchor { } }
namespace Eltador.Reporting.DataCollection { public static class NamespaceAnchor { } }
