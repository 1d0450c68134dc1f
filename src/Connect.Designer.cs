#pragma warning disable CS1591
namespace cnvs8addin {
    /// <summary>
    ///Connect is the class for the add-in
    ///</summary>
    public partial class Connect : global::Extensibility.IDTExtensibility2, global::EnvDTE.IDTCommandTarget {
    }
}
#pragma warning restore CS1591
