namespace Pegasus.HMRCRestInterfaces
{
    /// <summary>
    /// Implemented by the host program, which hands it in.
    /// </summary>
    public interface IHostLogging
    {
        void LogInfo(string area, string text);
        void LogError(string area, string text, string detail);
    }
}
