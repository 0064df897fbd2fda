/*
 * Registers the Razor class for /Pages/_ViewStart.cshtml with the assembly as view kind
 * "mvc.1.0.view", so the framework can find it by path. Its ExecuteAsync only sets Layout to
 * "_Layout". Under Razor's view-start rules, pages beneath /Pages use that layout unless a page
 * sets its own. The helper properties marked with RazorInjectAttribute are filled through
 * injection, as on other Razor pages.
 */
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(SelleRia.Console.Pages.Pages__ViewStart), "mvc.1.0.view", "/Pages/_ViewStart.cshtml")]

namespace SelleRia.Console.Pages;

[global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/_ViewStart.cshtml")]
#nullable restore
[global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
#pragma warning disable 219, 612, 1591
internal sealed class Pages__ViewStart : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
{
    public override async global::System.Threading.Tasks.Task ExecuteAsync()
    {
        Layout = "_Layout";
    }
    #pragma warning restore 1998
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
    public Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
    public Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
    public Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
    public Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
    public Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
}
#pragma warning restore 1591
