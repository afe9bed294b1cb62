/*
 * Outcomes an activation attempt can report, from success to failure causes like server, serial or
 * update problems.
 */
namespace ValsaRo.Licensing;

public enum ActivationResult
{
    Success,
    AlreadyActivatedElsewhere,
    InvalidSerial,
    WrongProduct,
    ServerUnreachable,
    UpdateRequired,
}
