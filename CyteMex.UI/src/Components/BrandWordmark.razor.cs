using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CyteMex.UI.Components;

/// <summary>Soltelix4Office/Soltelix4Capture wordmarka iz wwwroot/.</summary>
public class BrandWordmark : ComponentBase
{
	/// <summary>
	/// With the defaults this yields /_content/CyteMex.UI/Soltelix4Office.svg; OnDark adds "-dark"
	/// before the extension.
	/// </summary>
	private string Src => $"/_content/CyteMex.UI/Soltelix4{Product}{(OnDark ? "-dark" : "")}.svg";

	[Parameter]
	public bool OnDark
	{
		get;
		set;
	}

	[Parameter]
	public string Product
	{
		get;
		set;
	} = "Office";


	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		__builder.OpenElement(0, "img");
		__builder.AddAttribute(1, "class", "nv-wordmark");
		// Product is used unescaped in both alt text and file name, so they stay in step.
		__builder.AddAttribute(2, "alt", "Soltelix4" + Product);
		__builder.AddAttribute(3, "src", Src);
		__builder.CloseElement();
	}
}
