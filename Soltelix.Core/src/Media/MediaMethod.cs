/*
 * Five method codes, numbered 0 to 4; Mma is the default value.
 */
namespace Soltelix.Core.Media;

public enum MediaMethod
{
    Mma,
    Sdd,
    Z2,
    Kim,
    PlanTime,
}
