/*
 * Two backend environments; PROD is 0 and STAGE is 1.
 */
namespace TellaRel.Service
{
    public enum BackendEnvironment
    {
        PROD,
        STAGE
    }
}
