/*
 * Renders a static-backdrop Bootstrap modal where the user picks an app from a device, optionally
 * enters an entry link, and presses a button that calls the actor's Apply. It also renders a
 * separate text dialog that shows the selected app's detail. All form state lives in a
 * DialogLaunchDebugActor, which OnParametersSetAsync creates once a Device parameter arrives. The
 * actor is given StateHasChanged as its OnStateChanged callback, so it can trigger re-renders
 * itself. Until the actor exists, only the empty modal shell and the detail dialog are rendered.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using XBuilder.BLL.Events;
using XBuilder.BLL.Model;

namespace XBuilder.Components.Widget
{
    /// <summary>
    /// Hand-written render tree with fixed sequence numbers; each number must stay unique and
    /// stable, because Blazor's diff matches frames by sequence rather than by position.
    /// </summary>
    public class DialogLaunchDebug : ComponentBase
    {
        /// <summary>
        /// Holds the dialog's state and is created lazily on the first parameter set with a
        /// non-null Device, then kept for the component's lifetime; it stays null while Device has
        /// never been set.
        /// </summary>
        private DialogLaunchDebugActor? actor = null;

        [Parameter]
        public required string ID { get; set; }

        /// <summary>
        /// Passed to the actor's CanReset on every parameter set; the apps are reloaded only when
        /// that check passes.
        /// </summary>
        [Parameter]
        public required int ResetKey { get; set; }

        /// <summary>
        /// While this is null no actor is created, so the modal body, header and footer are all
        /// omitted.
        /// </summary>
        [Parameter]
        public DeviceModel? Device { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", ID);
            builder.AddAttribute(2, "class", "modal fade");
            builder.AddAttribute(3, "data-bs-backdrop", "static");
            builder.AddAttribute(4, "data-bs-keyboard", "false");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "modal-dialog modal-dialog-centered modal-dialog-scrollable");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "modal-content");
            // Skipping the whole inner block keeps the modal markup valid before the actor exists;
            // the three outer elements are still closed below.
            if (actor is not null)
            {
                // Copies the nullable field into a non-null local so that the event lambdas below
                // can use it without null checks.
                var current = actor;
                builder.AddMarkupContent(9, "<div class=\"modal-header\"><h1 class=\"modal-title fs-5\">运行调试</h1>\r\n                    <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button></div>\r\n                ");

                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "modal-body");

                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "mb-3");
                builder.AddMarkupContent(14, "<label class=\"form-label\">调试应用 - 包名(名称)</label>");
                // The spinner only sits beside the label; the select below still renders with
                // whatever Apps currently contains.
                if (current.IsObtainingDebugableApps)
                {
                    builder.AddMarkupContent(15, "<div class=\"spinner-border spinner-border-sm d-inline-block ms-2\" role=\"status\"><span class=\"visually-hidden\">Loading…</span></div>");
                }

                builder.OpenElement(16, "select");
                // The raw ChangeEventArgs from the select go straight to the actor's
                // PackageNameSelected, which receives the chosen option value, a package name.
                builder.AddAttribute(17, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, current.PackageNameSelected));
                builder.AddAttribute(18, "class", "form-select");
                foreach (DebugableAppModel app in current.Apps)
                {
                    // The label suffix is empty for a blank Label; for example, Label "Demo"
                    // becomes " (Demo)".
                    var label = string.IsNullOrWhiteSpace(app.Label) ? "" : " (" + app.Label + ")";
                    // When SelectedApp is null the comparison is against null, so no option gets
                    // the selected attribute unless an app's PackageName is null.
                    if (app.PackageName == current.SelectedApp?.PackageName)
                    {
                        // The two branches use separate sequence ranges, 19–24 and 25–29, so the
                        // diff treats a selected option and a plain option as different frames.
                        builder.OpenElement(19, "option");
                        builder.AddAttribute(20, "value", app.PackageName);
                        builder.AddAttribute(21, "selected");
                        builder.AddContent(22, app.PackageName);
                        builder.AddContent(23, " ");
                        builder.AddContent(24, label);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(25, "option");
                        builder.AddAttribute(26, "value", app.PackageName);
                        builder.AddContent(27, app.PackageName);
                        builder.AddContent(28, " ");
                        builder.AddContent(29, label);
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();

                builder.AddMarkupContent(30, "\r\n                        ");
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "form-text");
                builder.AddMarkupContent(33, "\r\n                            请选择设备上已安装的应用。\r\n");
                // The link opens the modal by the id "dialog-app-detail", which must match the ID
                // given to DialogViewText at the end of this method.
                if (current.SelectedApp is not null)
                {
                    builder.AddMarkupContent(34, "<a onclick=\"new bootstrap.Modal('#dialog-app-detail').show()\" href=\"javascript:;\" class=\"link-underline link-underline-opacity-0\"><i class=\"bi bi-eye\"></i> 查看选中应用详情</a>");
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(35, "\r\n                    ");
                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "class", "mb-3");
                builder.AddMarkupContent(38, "<label class=\"form-label\">测试入口链接地址</label>\r\n                        ");
                builder.OpenElement(39, "input");
                builder.AddAttribute(40, "type", "text");
                builder.AddAttribute(41, "class", "form-control");
                builder.AddAttribute(42, "placeholder", "http://192.168.1.6:8080");
                builder.AddAttribute(43, "value", BindConverter.FormatValue(current.EntryWebLink, culture: null));
                // Two-way binding by hand: the binder writes the input's string into EntryWebLink
                // on change, and SetUpdatesAttributeName marks "value" as the attribute this
                // handler updates.
                builder.AddAttribute(44, "onchange", EventCallback.Factory.CreateBinder(this, value => current.EntryWebLink = value, current.EntryWebLink, culture: null));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();

                builder.AddMarkupContent(45, "\r\n                        ");
                builder.OpenElement(46, "ul");
                builder.AddAttribute(47, "class", "form-text ps-3");
                builder.AddMarkupContent(48, "<li><span class=\"text-warning\">仅用于<b>测试版</b>应用，</span>选填，如果使用 VS Code 等环境开发 Web 应用，请先在其上启动调试，获得 IP 链接地址；</li>\r\n                            ");
                builder.OpenElement(49, "li");
                builder.AddMarkupContent(50, "请确保调试设备上能正常打开链接地址；");
                builder.OpenComponent<ExternalLink>(51);
                builder.AddComponentParameter(52, "Link", "/docs/xbuilder/launch-debug");
                builder.AddComponentParameter(53, "Title", "详见启动调试");
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // The error and success alerts are checked independently, so both render if the
                // actor reports an error message and success at the same time.
                if (!string.IsNullOrEmpty(current.ErrorMessage))
                {
                    builder.OpenElement(54, "div");
                    builder.AddAttribute(55, "class", "alert alert-danger");
                    builder.AddMarkupContent(56, "<b>启动失败</b>\r\n                            ");
                    builder.OpenElement(57, "pre");
                    builder.AddAttribute(58, "class", "m-0");
                    builder.AddContent(59, current.ErrorMessage);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                if (current.IsSuccess)
                {
                    builder.AddMarkupContent(60, "<div class=\"alert alert-success\"><b>启动成功</b>\r\n                            <pre class=\"m-0\">请确保已解锁屏幕！</pre></div>");
                }
                builder.CloseElement();

                builder.AddMarkupContent(61, "\r\n                ");
                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "modal-footer");
                builder.AddMarkupContent(64, "<button type=\"button\" class=\"btn btn-secondary\" data-bs-dismiss=\"modal\">关闭</button>\r\n                    ");
                builder.OpenElement(65, "button");
                builder.AddAttribute(66, "type", "button");
                builder.AddAttribute(67, "class", "btn btn-primary");
                // Apply is called with null; the button itself is never disabled, so clicks during
                // IsProcessing still reach Apply and only the spinner changes.
                builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => current.Apply(null)));
                if (current.IsProcessing)
                {
                    builder.AddMarkupContent(69, "<span class=\"spinner-border spinner-border-sm\"></span>");
                }
                builder.AddMarkupContent(70, "                        启动\r\n                    ");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(71, "\r\n\r\n");
            // The detail is null if there is no actor or no selected app; in that case the dialog
            // shows a placeholder text and copying is turned off.
            var detail = actor?.SelectedApp?.Detail;
            builder.OpenComponent<DialogViewText>(72);
            builder.AddComponentParameter(73, "ID", "dialog-app-detail");
            builder.AddComponentParameter(74, "Title", "应用详情");
            builder.AddComponentParameter(75, "Text", string.IsNullOrWhiteSpace(detail) ? "[没有详情]" : detail);
            builder.AddComponentParameter(76, "EnableCopy", !string.IsNullOrWhiteSpace(detail));
            builder.CloseComponent();
        }

        protected override Task OnParametersSetAsync()
        {
            if (Device is not null)
            {
                // The ??= operator builds the actor only once, so later parameter sets keep the
                // same instance and its state.
                actor ??= new DialogLaunchDebugActor
                {
                    Device = Device,
                    OnStateChanged = StateHasChanged
                };
                // A newly created actor already has this Device; it is set again here so that a
                // reused actor picks up a changed Device before the apps are fetched.
                if (actor.CanReset(ResetKey))
                {
                    actor.Device = Device;
                    actor.ObtainDebugableApps();
                }
            }
            // The app fetch is not awaited; its results appear through OnStateChanged re-renders.
            return base.OnParametersSetAsync();
        }
    }
}
