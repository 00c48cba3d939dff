/*
 * Classifies identity requests; Steady is the zero, default value.
 */
using System.Net.Http;

namespace BravelyAccount.Internal;

internal enum IdentityRequestClass
{
    Steady,
    Confirmation,
    ActivationPoll,
    AuthRecovery,
    Telemetry,
}
