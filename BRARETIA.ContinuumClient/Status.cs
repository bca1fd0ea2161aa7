/*
 * Outcome of ReadAlarms; NotSet remains only if neither branch assigns a value.
 */
namespace BRARETIA.ContinuumClient
{    
    public enum Status
    {
        Success,
        Failed,
        NotSet
    }
}
