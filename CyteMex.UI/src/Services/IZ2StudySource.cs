using System.Collections.Generic;
using System.Threading.Tasks;
using Soltelix.Core.Z2;

namespace CyteMex.UI.Services;

/// <summary>
/// Everything the Z2 report page needs to list studies and load the
/// analysis behind one of them.
/// </summary>
public interface IZ2StudySource
{
    /// <summary>One row per available study.</summary>
    Task<IReadOnlyList<Z2StudyRef>> List();

    /// <summary>The analysis behind one row.</summary>
    Task<Z2Analysis> Load(System.Guid id);
}
