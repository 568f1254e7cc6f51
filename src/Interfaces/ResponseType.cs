/*
 * Result categories; Unknown comes first, so a result whose type is never set reads Unknown.
 */
namespace Pegasus.HMRCRestInterfaces
{
    public enum ResponseType
    {
        Unknown,
        Ok,
        NeedsAuthorisation,
        AuthenticationError,
        InvalidRequest,
        NotFound,
        Dormant,
        Rejected,
        Server,
        ExternalError
    }
}
