/*
 * Five anchor kinds, numbered 0 to 4 in declaration order, so inserting a member renumbers the
 * ones after it.
 */
namespace Soltelix.Core.Media;

public enum MediaAnchorKind
{
    Analysis,

    Z2Section,

    Z2Measurement,

    SddEvent,

    MmaObservation,
}
