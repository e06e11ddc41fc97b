/*
 * Names eight master-data registries, one enum member per registry.
 */
namespace Soltelix.Core.MasterData;

public enum MasterRegistry
{
    Worker,
    Equipment,
    Part,
    Department,
    CostCenter,
    TimeType,
    SectionType,
    StandardTask,
}
