/*
 * Two recording modes; an unassigned value of this type reads as Prosto.
 */
namespace Soltelix.Core.Mma;

public enum MmaRecordingMode
{
    Prosto,
    Obhod,
}
