/*
 * Holds the screening answers as plain mutable properties with no logic. There are six flags for
 * whether each method applies, six nullable answers, and for each method a task text plus arrays
 * of checkboxes.
 */
namespace Soltelix.Core.Kim
{
    /// <summary>
    /// 선정 결과 — 방법별 해당 여부, 작업명, 기준 체크칸.
    /// LhcLifting/LhcLiftingFrequency/LhcCarrying/LhcCarryingFrequency는 항목당 8칸,
    /// LhcAggravating은 4칸, AbpSubCriteria는 5칸이에요.
    /// </summary>
    public sealed class KimScreening
    {
        public bool LhcApplicable { get; set; }
        public bool PpApplicable { get; set; }
        public bool MhoApplicable { get; set; }
        public bool AbpApplicable { get; set; }
        public bool BmApplicable { get; set; }
        public bool BpApplicable { get; set; }

        /// <summary>
        /// These are nullable so that no answer stays distinct from an explicit true or false.
        /// </summary>
        public bool? LhcLoadsHandled { get; set; }
        public bool? PpApplies { get; set; }
        public bool? MhoApplies { get; set; }
        public bool? AbpApplies { get; set; }
        public bool? BmApplies { get; set; }
        public bool? BpApplies { get; set; }

        public string LhcTasks { get; set; } = "";
        /// <summary>
        /// The defaults are all-false arrays of the documented sizes. The setters accept any array,
        /// so lengths are not enforced in this class.
        /// </summary>
        public bool[] LhcLifting { get; set; } = new bool[8];
        public bool[] LhcLiftingFrequency { get; set; } = new bool[8];
        public bool[] LhcCarrying { get; set; } = new bool[8];
        public bool[] LhcCarryingFrequency { get; set; } = new bool[8];
        public bool[] LhcAggravating { get; set; } = new bool[4];

        public string PpTasks { get; set; } = "";
        public bool[] PpCriteria { get; set; } = new bool[12];

        public string MhoTasks { get; set; } = "";
        public bool[] MhoCriteria { get; set; } = new bool[4];

        public string AbpTasks { get; set; } = "";
        public bool[] AbpCriteria { get; set; } = new bool[4];
        public bool[] AbpSubCriteria { get; set; } = new bool[5];

        public string BmTasks { get; set; } = "";
        public bool[] BmCriteria { get; set; } = new bool[26];

        public string BpTasks { get; set; } = "";
        public bool[] BpCriteria { get; set; } = new bool[11];
    }
}
