namespace Calleria.ApplyDownloadServicePack
{
    /// <summary>
    /// The service pack download asked for by hand: the auto service pack, with no versions known.
    /// </summary>
    public class ApplyPatch : AutoServicePackDownloadFromDB
    {
        public ApplyPatch()
            : base("", "", false)
        {
        }
    }
}
