using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Soltelix.Core.Categories;
using CyteMex.Core.Sdd;
using CyteMex.Data.Context;
using CyteMex.UI.Services;
using CyteMex.UI.Components.Analysis;
using CyteMex.Report.SddReport;
using CyteMex.Report.Word;
using QRCoder;

namespace CyteMex.UI.Components;

/// <summary>
/// Vista del análisis de un SDD: tabla editable de eventos con la configuración
/// Soltelix (actividad/calificadores), suavizado (EMA α≈0,16 sobre predominancia
/// 0<u<1), playlist VL (posiciones 0-100 con un solo valor para todo el gráfico)
/// y gráfico Sientopie/Certopía con bandas oscuras al fondo y colores fijos por
/// calificador (mismo criterio que las estadísticas). Pestaña preparada pero
/// deshabilitada hasta que haya información en DB.
/// </summary>
public partial class SddAnalysisView : ComponentBase, IDisposable
{
    private DxGrid? _grid;
    /// <summary>
    /// Null until the grid reports a selection.
    /// </summary>
    private IList<SddEventRow>? _selectedEvents;

    private sealed record SignalPoint(double X, double Y);

    private enum PodOptimization
    {
        AllActivity,
        ActivityTime,
        MaxConfiguration,
        MaxActivity,
        RunFirst
    }

    /// <summary>API mínima de DxGrid usada por el flujo manual de POD/copiar.</summary>
    private interface IGridSelectionEditing
    {
        IList<object>? GetSelectedDataItems();
        Task CloseEditFormAsync();
        Task BeginAddNewRowAsync(Dictionary<string, object> newValues);
    }

    /// <summary>
    /// Wraps a possibly null grid so callers need no null checks; with no grid, the selection read
    /// yields null and the two async calls finish at once as completed tasks.
    /// </summary>
    private readonly struct GridSelectionEditingProxy : IGridSelectionEditing
    {
        private readonly DxGrid? _target;

        public GridSelectionEditingProxy(DxGrid? target)
        {
            _target = target;
        }

        public IList<object>? GetSelectedDataItems() => _target?.GetSelectedDataItems();

        public Task CloseEditFormAsync() => _target?.CloseEditFormAsync() ?? Task.CompletedTask;

        public Task BeginAddNewRowAsync(Dictionary<string, object> newValues)
            => _target?.BeginAddNewRowAsync(newValues) ?? Task.CompletedTask;
    }

    // Estado
    private Guid _sddId;
    /// <summary>
    /// Starts true so the first render shows the loading message instead of the not-found text.
    /// </summary>
    private bool _loading = true;
    private bool _notFound;
    /// <summary>Indica que el registro existe pero no pertenece al tenant actual.
    /// El render lo distingue del "no encontrado" estándar para dar un mensaje claro.</summary>
    private bool _notBelongToTenant;

    private SddStudyHeader? _studyHeader;

    /// <summary>Alias: esta misma instancia se usa tanto para el score
    /// vivo como para la descarga de PDF.</summary>
    private SoltelixScore? _score => _defaultScore;

    /// <summary>
    /// The grid binds to this list and the report button is enabled only while it is not empty.
    /// </summary>
    private List<SddEventRow> _events = new();
    private readonly Dictionary<string, ChartSeries> _chartSeriesMap = new();
    /// <summary>
    /// Series keys match regardless of case, so "Index" and "index" toggle the same series.
    /// </summary>
    private readonly HashSet<string> _visibleChartSeries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts with a tiny non-zero span rather than zero, so a width computed from it before any
    /// study loads is never zero.
    /// </summary>
    private double _rangeMin;
    private double _rangeMax = 0.001;
    private double _chartMinX;
    /// <summary>
    /// Defaults to a 0 to 1 span so the chart axis has a positive width before real data arrives.
    /// </summary>
    private double _chartMaxX = 1;
    // Default init = full range; OnSddLoaded lo recomputa con el rango real
    // cuando cargamos un estudio.
    private (double Min, double Max) _chartRangeRel = (0d, 100d);

    // Score compartido por defecto para el PDF.
    private SoltelixScore? _defaultScore;

    // Toolbar
    private string _searchText = "";
    private List<RecentSdd> _recentList = new();

    // Mensajes de estado no bloqueantes.
    private string? _status;

    // Coordinación de diálogos JS modales (sólo uno a la vez).
    private int _popupTokenCounter;
    /// <summary>
    /// Compared against the value handed out by _popupTokenCounter, so only the most recently
    /// opened dialog counts as active.
    /// </summary>
    private int _activePopupToken;
}
