namespace SSCM.Interface
{
    /// <summary>
    /// Outcome of an interface call: CommandId names a started command, Path the folder for an
    /// element's files.
    /// </summary>
    public interface ISSCMResult1_0
    {
        bool Success { get; }
        string ErrorDescription { get; }
        string CommandId { get; }
        string Path { get; }
    }

    internal class SSCMResult : ISSCMResult1_0
    {
        public bool Success { get; set; }
        public string ErrorDescription { get; set; }
        public string CommandId { get; set; }
        public string Path { get; set; }

        internal static SSCMResult Failed(string description)
        {
            return new SSCMResult { Success = false, ErrorDescription = description };
        }
    }
}
