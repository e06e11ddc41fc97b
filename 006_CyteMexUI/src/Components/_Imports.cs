using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using static Microsoft.AspNetCore.Components.Web.RenderMode;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using DevExpress.Blazor;
using CyteMex.UI;
using CyteMex.UI.Components;
using CyteMex.UI.Dialogs;
using CyteMex.UI.Services;
using CyteMex.UI.Services.Capture;
using Ban = CyteMex.UI.Services.Ban;
using System.Linq.Expressions;
using System.Text.Json;
using CyteMex.Data;
using CyteMex.Data.Models;

namespace CyteMex.UI.Components;

/// <summary>
/// Holds the shared usings for the component namespace; the empty Execute body gives the type a
/// member without adding behavior.
/// </summary>
public class _Imports
{
    protected void Execute()
    {
    }
}
