/*
 * Renders an anchor with an external-link icon, turning a relative Link into an absolute URL on
 * the documentation site.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace XBuilder.Components.Widget
{
    public class ExternalLink : ComponentBase
    {
        private string link = null!;

        [Parameter] public required string Link
        {
            // A blank link or one containing "://" is returned as is, with null becoming "".
            // Otherwise the documentation origin is prefixed and a missing leading slash is added,
            // so "docs/x" and "/docs/x" both yield origin + "/docs/x".
            get => string.IsNullOrWhiteSpace(link) || link.Contains("://") ? (link ?? "") : $"https://docs.example{(link.StartsWith('/') ? link : '/' + link)}";
            set => link = value;
        }
        [Parameter] public required string Title { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "a");
            builder.AddAttribute(1, "href", Link);
            builder.AddAttribute(2, "class", "link-primary link-offset-2 link-underline-opacity-25 link-underline-opacity-100-hover");
            builder.AddContent(3, Title);
            // The icon sits inside the anchor, after the title, so it is part of the clickable
            // area.
            builder.AddMarkupContent(4, "<small class=\"ms-1\"><i class=\"bi bi-box-arrow-up-right\"></i></small>");
            builder.CloseElement();
        }
    }
}
