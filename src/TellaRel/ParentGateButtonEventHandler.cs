/*
 * Handler type that receives the ParentGateButton raising the event.
 */
namespace TellaRel
{
    public delegate void ParentGateButtonEventHandler(ParentGateButton sender);
}
