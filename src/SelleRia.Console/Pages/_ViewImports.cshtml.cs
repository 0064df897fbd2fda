/*
 * Razor page class for the shared /Pages/_ViewImports.cshtml file, tied to that path by its
 * metadata attribute. Its ExecuteAsync has an empty body, so the file writes no output of its own.
 * The properties marked with RazorInjectAttribute receive the model-expression, URL,
 * view-component, JSON and HTML helpers through injection before rendering.
 */
namespace SelleRia.Console.Pages;

[global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/_ViewImports.cshtml")]
#nullable restore
[global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
#pragma warning disable 219, 612, 1591
internal sealed class Pages__ViewImports : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
{
    public override async global::System.Threading.Tasks.Task ExecuteAsync()
    {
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
