namespace SyleRo.Seldavex.Core
{
    /// <summary>
    /// Predicates and values of the seldavex meta vocabulary that the engines compare against.
    /// </summary>
    public static class Onthology
    {
        public static readonly string DataSpaceEngine = Namespaces.SyleroSeldavexMeta + "DataSpaceEngine";

        public static readonly string ValidationScope = Namespaces.SyleroSeldavexMeta + "validationScope";
        public static readonly string ValidationScopeListValue = "list";
        public static readonly string ValidationScopeElementValue = "element";
    }
}
