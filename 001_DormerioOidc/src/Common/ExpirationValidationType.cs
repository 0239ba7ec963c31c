/*
 * Selects how TokenValidator checks expiry: exp optional, standard, or exp_c claim.
 */
namespace Dormerio.Oidc.Common;

public enum ExpirationValidationType
{
    No = 1,
    Standard = 2,
    Custom = 3,
}
