/*
 * Renders a Bootstrap modal with a static backdrop that lets the user enter a device IP and port,
 * connect, and pick a debuggable page from the result. The outer modal shell always renders with
 * the given ID, but its header and body are built only once the actor exists. The actor is created
 * lazily in OnParametersSetAsync the first time ResetKey is positive, and is reset whenever it
 * accepts a new key. The inputs bind to the actor's Ip and Port, and the button calls actor.Apply.
 * The result area then shows a spinner while processing, the target and its pages on success, or
 * the error message otherwise.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using XBuilder.BLL;

namespace XBuilder.Components.Widget
{
    public class DialogWifiDebug : ComponentBase
    {
        /// <summary>
        /// Stays null until OnParametersSetAsync sees a positive ResetKey, which is why
        /// BuildRenderTree checks it before touching any member.
        /// </summary>
        private DialogWifiDebugActor actor = null!;

        [Parameter] public required string ID { get; set; }
        /// <summary>
        /// A value of zero or less leaves the actor alone, so the dialog keeps an empty body until
        /// a positive key arrives. Positive values are passed to actor.CanReset, which decides
        /// whether state is cleared.
        /// </summary>
        [Parameter] public required int ResetKey { get; set; }

        /// <summary>
        /// Sequence numbers are fixed per source position and Blazor's diffing relies on them, so
        /// keep them constant and unique when editing. Every OpenElement/OpenComponent must be
        /// matched by a Close call in the same order.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", ID);
            builder.AddAttribute(2, "class", "modal modal-lg fade");
            // Together with data-bs-keyboard false, clicking outside or pressing Esc does not
            // close the dialog, so only the header's close button dismisses it.
            builder.AddAttribute(3, "data-bs-backdrop", "static");
            builder.AddAttribute(4, "data-bs-keyboard", "false");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "modal-dialog modal-dialog-centered modal-dialog-scrollable");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "modal-content");
            // Before the actor exists, modal-content is rendered empty so the modal element can
            // already be found by its ID.
            if (actor != null)
            {
                builder.AddMarkupContent(9, "<div class=\"modal-header\"><h1 class=\"modal-title fs-5\">无线调试 Web 页面</h1>\r\n                    <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button></div>\r\n                ");
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "modal-body");
                builder.AddAttribute(12, "style", "word-break:break-all");

                builder.OpenElement(13, "ul");
                builder.AddAttribute(14, "class", "m-0 mb-4");
                builder.AddMarkupContent(15, "<li>支持鸿蒙 HarmonyOS 6 以上设备，不要求 USB 或 WIFI 连接电脑；</li>\r\n                        ");
                builder.AddMarkupContent(16, "<li>请确保测试设备与电脑处于同一个局域网内，APP 处于前台激活状态；</li>\r\n                        ");
                builder.OpenElement(17, "li");
                builder.AddMarkupContent(18, "更多说明请见 ");
                builder.OpenComponent<ExternalLink>(19);
                builder.AddComponentParameter(20, "Link", "/docs/xbuilder/wifi-inspect-harmony-page");
                builder.AddComponentParameter(21, "Title", "无线调试鸿蒙 Web 页面");
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(22, "\r\n                    ");

                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "mb-3");
                builder.AddMarkupContent(25, "<label class=\"form-label\">设备 IP 和 端口</label>\r\n                        ");
                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "input-group");

                builder.OpenElement(28, "input");
                builder.AddAttribute(29, "type", "text");
                builder.AddAttribute(30, "class", "form-control");
                builder.AddAttribute(31, "style", "flex:3");
                builder.AddAttribute(32, "placeholder", "192.168.0.123");
                builder.AddAttribute(33, "value", BindConverter.FormatValue(actor.Ip, culture: null));
                // The binder writes back on the change event, not on each keystroke, so Ip updates
                // when the field loses focus or the user presses Enter.
                builder.AddAttribute(34, "onchange", EventCallback.Factory.CreateBinder(this, value => actor.Ip = value, actor.Ip, culture: null));
                // Marks value as updated by the preceding handler so the renderer does not
                // overwrite what the user is typing.
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(35, "\r\n                            ");
                builder.AddMarkupContent(36, "<span class=\"input-group-text\">:</span>\r\n                            ");

                builder.OpenElement(37, "input");
                builder.AddAttribute(38, "type", "number");
                builder.AddAttribute(39, "class", "form-control");
                builder.AddAttribute(40, "placeholder", "9226");
                builder.AddAttribute(41, "value", BindConverter.FormatValue(actor.Port, CultureInfo.InvariantCulture));
                // Parses with the invariant culture so the port converts the same way whatever the
                // user's locale is.
                builder.AddAttribute(42, "onchange", EventCallback.Factory.CreateBinder(this, value => actor.Port = value, actor.Port, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(43, "\r\n                            ");

                builder.OpenElement(44, "button");
                builder.AddAttribute(45, "class", "btn btn-primary");
                builder.AddAttribute(46, "type", "button");
                // Created with this as receiver, so the component re-renders after Apply runs,
                // which is how IsProcessing and the results become visible.
                builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => actor.Apply(null)));
                builder.AddMarkupContent(48, "连接/刷新");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // The states are checked in priority order: processing wins over success, and
                // success wins over the error. If none applies and ErrorMessage is blank, nothing
                // is shown below the inputs.
                if (actor.IsProcessing)
                {
                    builder.AddMarkupContent(49, "<div class=\"text-center py-4\"><div class=\"spinner-border\"></div>\r\n                            <div>连接设备...</div></div>");
                }
                else if (actor.IsSuccess)
                {
                    builder.OpenElement(50, "ul");
                    builder.OpenElement(51, "li");
                    // The package line is shown only when non-blank, while the browser line below
                    // is always rendered.
                    if (!string.IsNullOrWhiteSpace(actor.Debug.AndroidPackage))
                    {
                        builder.OpenElement(52, "code");
                        builder.AddContent(53, actor.Debug.AndroidPackage ?? "-");
                        builder.CloseElement();
                    }
                    builder.OpenElement(54, "small");
                    builder.AddAttribute(55, "class", "d-block text-muted");
                    builder.AddContent(56, actor.Debug.Browser);
                    builder.CloseElement();
                    if (actor.Debug.Pages.Count > 0)
                    {
                        builder.OpenElement(57, "ul");
                        builder.AddAttribute(58, "class", "ps-3");
                        // The foreach variable is fresh on each iteration, so each link's lambda
                        // opens its own page. Items have no key and are therefore matched by
                        // position when the list re-renders.
                        foreach (var page in actor.Debug.Pages)
                        {
                            builder.OpenElement(59, "li");
                            builder.OpenElement(60, "a");
                            // Keeps the anchor from navigating, so only the onclick handler acts.
                            builder.AddAttribute(61, "href", "javascript:;");
                            builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { UiHelper.OpenInspector(page); }));
                            builder.AddAttribute(63, "class", "link-underline link-underline-opacity-0");
                            // A blank title falls back to a fixed placeholder label, so the link
                            // never renders empty.
                            builder.AddContent(64, string.IsNullOrWhiteSpace(page.title) ? "[无标题]" : page.title);
                            builder.CloseElement();
                            builder.AddMarkupContent(65, "\r\n                                                ");
                            builder.OpenElement(66, "small");
                            builder.AddAttribute(67, "class", "d-block text-muted");
                            builder.AddContent(68, page.url);
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    else
                    {
                        // Shown when the connection succeeded but Pages is empty.
                        builder.AddMarkupContent(69, "<i class=\"text-muted\">没找到可调试的页面！</i>");
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else if (!string.IsNullOrWhiteSpace(actor.ErrorMessage))
                {
                    builder.OpenElement(70, "div");
                    builder.AddAttribute(71, "class", "alert alert-danger mt-3 text-break");
                    builder.AddMarkupContent(72, "<b>连接设备失败</b>\r\n                            ");
                    builder.OpenElement(73, "div");
                    builder.AddContent(74, actor.ErrorMessage);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // Closes modal-body. The three closes after the if block close modal-content,
                // modal-dialog and the outer modal div.
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        protected override Task OnParametersSetAsync()
        {
            if (ResetKey > 0)
            {
                // Created only once, so the same actor, and with it the typed IP and port,
                // survives later parameter updates.
                actor ??= new DialogWifiDebugActor();
                // Reset runs only when the actor accepts this key, so re-rendering with an
                // unchanged key does not clear the results.
                if (actor.CanReset(ResetKey))
                    actor.Reset();
            }
            return base.OnParametersSetAsync();
        }
    }
}
