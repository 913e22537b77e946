/*
 * Builds the script and style bundles served through System.Web.Optimization. One RegisterBundles
 * overload takes a language code and registers the shared layout scripts, adding per-language
 * resource files only when they exist on disk, along with two smaller script bundles. The other
 * overload registers fixed bundles for the task, task type, SQL editor, executor group, category,
 * notification rule and layout pages. Every bundle is passed through UpdateBundleCache, and the
 * value it returns is what gets added to the collection. A bundle is requested by its virtual
 * path, so renaming a path must be matched wherever that bundle is rendered.
 */
using System.IO;
using System.Web;
using System.Web.Optimization;
using AlraNix.Domain.Models;
using AlraNix.Helpers;
using AlraNix.Infrastructure;
using AlraNix.Mvc.Infrastructure;

namespace AlraNix.App_Start
{
    /// <summary>
    /// Neither overload calls the other, so a caller that needs both the per-language layout
    /// bundles and the page bundles has to invoke both methods.
    /// </summary>
    public class BundleConfig : IBundleConfig
    {
        /// <summary>
        /// Registers the layout-level bundles for one language. The code is embedded in the
        /// LayoutScripts and Additional paths, so calling this for ru and then for en yields
        /// ~/bundles/LayoutScripts_ru and ~/bundles/LayoutScripts_en side by side.
        /// HttpContext.Current must be set while this runs, because file existence is checked
        /// through Server.MapPath. In the base list, the {version} token lets the bundler match the
        /// version number in the actual jQuery file name. jQuery comes first because the plugins
        /// after it extend it.
        /// </summary>
        public void RegisterBundles(BundleCollection bundles, string language)
        {
            //Библиотеки
            var layoutScriptsBundle = new ScriptBundle(string.Format("~/bundles/LayoutScripts_{0}", language))
            .Include("~/Scripts/jquery-{version}.js",
            "~/Scripts/jquery.validate.js",
            "~/Scripts/jquery.validate.additional.js",
            "~/Scripts/jquery.custom.js",
            "~/Scripts/jquery-ui-1.9.0.js",
            "~/Scripts/error.check.js",
            "~/Scripts/jquery.hotkeys.js",
            "~/Scripts/jquery.bgiframe.js",
            "~/Scripts/jquery.date.js",
            "~/Scripts/Resources/en.js",
            "~/Scripts/jquery.include.js",
            "~/Scripts/jquery.keyboard.js",
            "~/Scripts/jquery.alerts.js",
            "~/Scripts/chosen.jquery/chosen.jquery.js");

            // The three optional resource paths are built from the language code; for ru they
            // become ~/Scripts/Resources/ru.js,
            // ~/Scripts/jquery.validate.resources/jquery.validate.messages-ru.js and
            // ~/Scripts/jquery.calendar.resources/jquery.calendar.ru.js.
            var langPath = string.Format("~/Scripts/Resources/{0}.js", language);
            var validPath = string.Format("~/Scripts/jquery.validate.resources/jquery.validate.messages-{0}.js", language);
            var datePath = string.Format("~/Scripts/jquery.calendar.resources/jquery.calendar.{0}.js", language);

            // en.js is already in the base list, so en is excluded here to avoid bundling it
            // twice. For any other language the file is appended after en.js only if it exists on
            // disk. A missing file is skipped without error, and the bundle then carries the
            // English resources alone.
            if (language != "en" && File.Exists(HttpContext.Current.Server.MapPath(langPath)))
            {
                layoutScriptsBundle.Include(langPath);
            }
            // Validation and calendar resources have no entry in the base list, so they are
            // checked for every language, en included. Existence is tested once, at registration;
            // a file added to disk later is not picked up until the bundles are registered again.
            if (File.Exists(HttpContext.Current.Server.MapPath(validPath)))
            {
                layoutScriptsBundle.Include(validPath);
            }
            if (File.Exists(HttpContext.Current.Server.MapPath(datePath)))
            {
                layoutScriptsBundle.Include(datePath);
            }
            // Added only after the conditional includes, so the bundle handed to UpdateBundleCache
            // already holds every language file that was found.
            bundles.Add(layoutScriptsBundle.UpdateBundleCache());

            // This path has no language suffix, so each call of this overload registers
            // ~/bundles/Click2Call again with the same single file.
            var click2CallBundle = new ScriptBundle("~/bundles/Click2Call").Include(
                "~/Scripts/c2c.js"
                );
            bundles.Add(click2CallBundle.UpdateBundleCache());

            // The file list does not depend on the language, yet the suffix in the path gives each
            // language its own copy of this bundle.
            var additionalScriptsBundle = new ScriptBundle(string.Format("~/bundles/Additional_{0}", language))
            .Include("~/Scripts/json2.js",
            "~/Scripts/common.js",
            "~/Scripts/savedfilter.js");
            bundles.Add(additionalScriptsBundle.UpdateBundleCache());
        }

        /// <summary>
        /// Registers page-level bundles whose paths and file lists are fixed. A script needed by
        /// several pages, such as jquery.devbridgeAutocomplete.js or kendo.web.js, is listed
        /// separately in every bundle that uses it. ScriptBundle minifies JavaScript and
        /// StyleBundle minifies CSS when bundle optimizations are enabled; otherwise the files are
        /// emitted one by one.
        /// </summary>
        public void RegisterBundles(BundleCollection bundles)
        {
            // Scripts for the task list page. Its CSS counterpart, TaskListStyles below, carries
            // kendo.common.css and kendo.default.css for kendo.web.js and the autocomplete styles
            // for jquery.devbridgeAutocomplete.js.
            var taskListScriptsBundle = new ScriptBundle("~/bundles/TaskListScripts")
                .Include(
                    "~/Scripts/hiddenfilter.js",
                    "~/Scripts/Task/List.js",
                    "~/Scripts/jquery.devbridgeAutocomplete.js",
                    "~/Scripts/notificationrule/notificationrule.js",
                    "~/Scripts/columns.js",
                    "~/Scripts/Table.js",
                    "~/Scripts/jquery.multipleselectnew.js",
                    "~/Scripts/kendo.web/kendo.web.js",
                    "~/Scripts/jquery.cookie.new.js",
                    "~/Scripts/resizablegrid/resizable-grid.js",
                    "~/Scripts/jquery.elastic.js",
                    "~/Scripts/jquery.highlight.js",
                    "~/Scripts/Task/searchListParentTask.js",
                    "~/Scripts/jquery-contained-sticky-scroll.js",
                    "~/Scripts/Task/service_chosen.js",
                    "~/Scripts/Task/newsearch.js"
                );
            bundles.Add(taskListScriptsBundle.UpdateBundleCache());

            // Scripts for the task form. TaskStyles supplies the matching CSS, for example
            // jquery.Jcrop.css, colorpicker.css, lightbox.css and jquery.timepicker.min.css for
            // the plugins listed here.
            var taskScriptsBundle = new ScriptBundle("~/bundles/TaskScripts")
                .Include(
                    "~/Scripts/form.js",
                    "~/Scripts/Task/Task.js",
                    "~/Scripts/jquery.multipleselectnew.js",
                    "~/Scripts/jquery.devbridgeAutocomplete.js",
                    "~/Scripts/jquery.color.js",
                    "~/Scripts/jquery.elastic.js",
                    "~/Scripts/jquery.highlight.js",
                    "~/Scripts/jquery.liMenuVert.js",
                    "~/Scripts/jquery.Jcrop.js",
                    "~/Scripts/Task/pastescreenshot.js",
                    "~/Scripts/easeljs-0.7.0.js",
                    "~/Scripts/colorpicker.js",
                    "~/Scripts/Task/searchParentTask.js",
                    "~/Scripts/Task/searchMergeTask.js",
                    "~/Scripts/Task/SelectServiceParentChild.js",
                    "~/Scripts/Task/coordination.js",
                    "~/Scripts/Task/externalContractorsDialog.js",
                    "~/Scripts/lightbox.js",
                    "~/Scripts/Task/kbSearch.js",
                    "~/Scripts/jquery.damnUploader.js",
                    "~/Scripts/jquery-ui-1.9.0.js",
                    "~/Scripts/intradrop.js",
                    "~/Scripts/jquery.cookie.new.js",
                    "~/Scripts/jquery.timepicker/jquery.timepicker.min.js",
                    "~/Scripts/TableForm.js"
                );
            bundles.Add(taskScriptsBundle.UpdateBundleCache());

            // One data script per task form block, with ItemData.js at the start and
            // taskFormHub.js at the end of the list. It is registered apart from TaskScripts.
            var taskFormHubScriptsBundle = new ScriptBundle("~/bundles/TaskFormHubScripts")
                .Include(
                    "~/Scripts/Task/Blocks/ItemData.js",
                    "~/Scripts/Task/Blocks/NameItemData.js",
                    "~/Scripts/Task/Blocks/FieldSelectItemData.js",
                    "~/Scripts/Task/Blocks/FieldFileItemData.js",
                    "~/Scripts/Task/Blocks/FieldCheckboxItemData.js",
                    "~/Scripts/Task/Blocks/ExpenseItemData.js",
                    "~/Scripts/Task/Blocks/ExecutorGroupItemData.js",
                    "~/Scripts/Task/Blocks/ExecutorsItemData.js",
                    "~/Scripts/Task/Blocks/CommentItemData.js",
                    "~/Scripts/Task/Blocks/ParticipantsItemData.js",
                    "~/Scripts/Task/Blocks/PriorityItemData.js",
                    "~/Scripts/Task/Blocks/StatusItemData.js",
                    "~/Scripts/Task/Blocks/CreatorItemData.js",
                    "~/Scripts/Task/Blocks/CategoryItemData.js",
                    "~/Scripts/Task/Blocks/AssetItemData.js",
                    "~/Scripts/Task/Blocks/MainFilesItemData.js",
                    "~/Scripts/Task/Blocks/ClosedItemData.js",
                    "~/Scripts/Task/Blocks/DeadlineItemData.js",
                    "~/Scripts/Task/Blocks/ReactionDateItemData.js",
                    "~/Scripts/Task/Blocks/ReactionDateFactItemData.js",
                    "~/Scripts/Task/Blocks/ResolutionDateFactItemData.js",
                    "~/Scripts/Task/Blocks/EvulationItemData.js",
                    "~/Scripts/Task/Blocks/MassIncidentsItemData.js",
                    "~/Scripts/Task/taskFormHub.js"
                );
            bundles.Add(taskFormHubScriptsBundle.UpdateBundleCache());

            // The print-related task script and stylesheet each get a single-file bundle:
            // TaskCPrintScripts here and TaskCPrintStyles below.
            var taskCPrintScriptsBundle = new ScriptBundle("~/bundles/TaskCPrintScripts")
                .Include(
                    "~/Scripts/Task/coordinationPrint.js"
                );
            bundles.Add(taskCPrintScriptsBundle.UpdateBundleCache());

            var AsteriskScriptsBundle = new ScriptBundle("~/bundles/asterisk")
                .Include(
                    "~/Scripts/Asterisk/integration.js"
                );
            bundles.Add(AsteriskScriptsBundle.UpdateBundleCache());

            var taskListStylesBundle = new StyleBundle("~/bundles/TaskListStyles")
                .Include(
                    "~/Content/autocomplete.css",
                    "~/Content/devbridgeAutocomplete.css",
                    "~/Content/TaskList.css",
                    "~/Content/TaskGrid.css",
                    "~/Content/hiddenfilter.css",
                    "~/Content/kendo.common.css",
                    "~/Content/kendo.default.css",
                    "~/Content/resizablegridbase.css",
                    "~/Content/jquery-ui.custom.css",
                    "~/Content/kbtag/kbtag.css",
                    "~/Content/service_chosen.css"
                );
            bundles.Add(taskListStylesBundle.UpdateBundleCache());

            var taskStylesBundle = new StyleBundle("~/bundles/TaskStyles")
                .Include(
                    "~/Content/selectservice.css",
                    "~/Content/Task.css",
                    "~/Content/autocomplete.css",
                    "~/Content/devbridgeAutocomplete.css",
                    "~/Content/menuvert.css",
                    "~/Content/jquery.Jcrop.css",
                    "~/Content/colorpicker.css",
                    "~/Content/resizablegridbase.css",
                    "~/Content/jquery-ui.custom.css",
                    "~/Content/lightbox.css",
                    "~/Content/jquery.timepicker.min.css",
                    "~/Content/kbtag/kbtag.css"
                );
            bundles.Add(taskStylesBundle.UpdateBundleCache());

            var taskCPrintStylesBundle = new StyleBundle("~/bundles/TaskCPrintStyles")
                .Include(
                    "~/Content/coordinationhtml.css"
                );
            bundles.Add(taskCPrintStylesBundle.UpdateBundleCache());

            // System types
            var taskTypeListScriptsBundle = new ScriptBundle("~/bundles/TaskTypeList")
                .Include("~/Scripts/TaskType/List.js");
            bundles.Add(taskTypeListScriptsBundle.UpdateBundleCache());

            // Mixes files from ~/Scripts with ~/js/tasktypedesignerfield/list.js and
            // ~/js/designer.js. Bundles read files by virtual path, so either folder can be used.
            var taskTypeViewScriptsBundle = new ScriptBundle("~/bundles/TaskTypeForm")
                .Include(
                    "~/Scripts/form.js",
                    "~/Scripts/Table.js",
                    "~/Scripts/jquery.elastic.js",
                    "~/Scripts/TableForm.js",
                    "~/Scripts/TaskType/Form.js",
                    "~/Scripts/jquery.ajax-form.min.js",
                    "~/Scripts/jquery.devbridgeAutocomplete.js",
            "~/Scripts/jquery.multipleselectnew.js",
                    "~/js/tasktypedesignerfield/list.js",
                    "~/js/designer.js",
                    "~/Scripts/jquery.treegrid.min.js"
                );
            bundles.Add(taskTypeViewScriptsBundle.UpdateBundleCache());

            var taskTypeViewSelectBundle = new ScriptBundle("~/bundles/TaskTypeSelect")
                .Include(
                    "~/Scripts/jquery-ui-1.9.0.js",
                    "~/Scripts/TaskType/Select.js"
                );
            bundles.Add(taskTypeViewSelectBundle.UpdateBundleCache());

            // Only the flick theme file gets CssRewriteUrlTransform. The bundle is served from
            // ~/bundles/TaskTypeStyles, so a relative url such as images/icon.png inside that
            // theme would otherwise resolve to /bundles/images/icon.png. The transform rewrites it
            // to an absolute path under the theme's own ~/css/flick/ folder. Files in the first
            // Include call keep their url references unchanged.
            var taskTypeListStylesBundle = new StyleBundle("~/bundles/TaskTypeStyles")
                .Include(
                    "~/Content/TaskTypeList.css",
                    "~/Content/jquery-ui.custom.css",
                    "~/css/fielddesigner.css",
                    "~/Content/autocomplete.css",
                    "~/Content/devbridgeAutocomplete.css",
                    "~/Content/jquery.treegrid.css"
                 )
                .Include("~/css/flick/jquery-ui.custom.min.css", new CssRewriteUrlTransform());
            bundles.Add(taskTypeListStylesBundle.UpdateBundleCache());


            // Sqleditor
            var sqleditorbScriptsBundle = new ScriptBundle("~/bundles/SqlEditor")
                .Include("~/Scripts/Settings/sqlEditor.js",
                "~/Scripts/jquery.elastic.js"
            );
            bundles.Add(sqleditorbScriptsBundle.UpdateBundleCache());

            //ExecutorGroup
            var executorGroupViewStylesBundle = new StyleBundle("~/bundles/ExecutorGroupViewStyles")
                .Include("~/Content/executorgroup/form.css",
                "~/Content/jquery-ui.custom.css",
                "~/Content/autocomplete.css"
                );
            bundles.Add(executorGroupViewStylesBundle.UpdateBundleCache());

            // The executor group and category list bundles repeat the same grid styles: hidden
            // filter, cluetip, kendo and resizable grid.
            var executorGroupListStylesBundle = new StyleBundle("~/bundles/ExecutorGroupListStyles")
                .Include("~/Content/hiddenfilter.css",
                "~/Content/cluetip.css",
                "~/Content/kendo.common.css",
                "~/Content/kendo.default.css",
                "~/Content/resizablegridbase.css",
                "~/Content/executorgroup/list.css"
                );
            bundles.Add(executorGroupListStylesBundle.UpdateBundleCache());

            // This view uses jquery.autocomplete.js, not the devbridge plugin that the task and
            // category bundles use.
            var executorGroupViewScriptsBundle = new ScriptBundle("~/bundles/ExecutorGroupViewScripts")
                .Include(
                "~/Scripts/jquery.autocomplete.js",
                "~/Scripts/form.js",
                "~/Scripts/executorgroup/form.js"
                );
            bundles.Add(executorGroupViewScriptsBundle.UpdateBundleCache());

            // Same files as CategoryListScripts below, except that it has no devbridge
            // autocomplete and uses its own list.js.
            var executorGroupListScriptsBundle = new ScriptBundle("~/bundles/ExecutorGroupListScripts")
                .Include(
                    "~/Scripts/kendo.web/kendo.web.js",
                    "~/Scripts/resizablegrid/resizable-grid.js",
                    "~/Scripts/jquery.cookie.new.js",
                    "~/Scripts/Table.js",
                    "~/Scripts/hiddenfilter.js",
                    "~/Scripts/jquery.cluetip.min.js",
                    "~/Scripts/executorgroup/list.js"
                );
            bundles.Add(executorGroupListScriptsBundle.UpdateBundleCache());

            //Category
            var categoryListScriptsBundle = new ScriptBundle("~/bundles/CategoryListScripts")
                .Include(
                    "~/Scripts/kendo.web/kendo.web.js",
                    "~/Scripts/resizablegrid/resizable-grid.js",
                    "~/Scripts/jquery.cookie.new.js",
                    "~/Scripts/Table.js",
                    "~/Scripts/hiddenfilter.js",
                    "~/Scripts/jquery.cluetip.min.js",
                    "~/Scripts/jquery.devbridgeAutocomplete.js",
                    "~/Scripts/category/list.js"
                );
            bundles.Add(categoryListScriptsBundle.UpdateBundleCache());

            var categoryViewScriptsBundle = new ScriptBundle("~/bundles/CategoryViewScripts")
                .Include(
                "~/Scripts/form.js",
                "~/Scripts/jquery.elastic.js",
                "~/Scripts/jquery.devbridgeAutocomplete.js",
                "~/Scripts/category/form.js"
                );
            bundles.Add(categoryViewScriptsBundle.UpdateBundleCache());

            var categoryListStylesBundle = new StyleBundle("~/bundles/CategoryListStyles")
                .Include(
                "~/Content/hiddenfilter.css",
                "~/Content/cluetip.css",
                "~/Content/kendo.common.css",
                "~/Content/kendo.default.css",
                "~/Content/resizablegridbase.css",
                "~/Content/devbridgeAutocomplete.css",
                "~/Content/category/list.css"
                );
            bundles.Add(categoryListStylesBundle.UpdateBundleCache());

            var categoryViewStylesBundle = new StyleBundle("~/bundles/CategoryViewStyles")
                .Include(
                    "~/Content/category/form.css",
                    "~/Content/form.css",
                    "~/Content/devbridgeAutocomplete.css"
                );
            bundles.Add(categoryViewStylesBundle.UpdateBundleCache());

            // NotificationRule
            var notificationRuleScriptsBundle = new ScriptBundle("~/bundles/NotificationRuleScripts")
                .Include("~/Scripts/jquery.devbridgeAutocomplete.js");
            // The notification rule page gets only the autocomplete plugin and its stylesheet;
            // notificationrule.js itself is bundled in TaskListScripts.
            bundles.Add(notificationRuleScriptsBundle.UpdateBundleCache());

            var notificationRuleStylesBundle = new StyleBundle("~/bundles/NotificationRuleStyles")
                .Include("~/Content/devbridgeAutocomplete.css");
            bundles.Add(notificationRuleStylesBundle.UpdateBundleCache());

            // LayoutPage
            var layoutStylesBundle = new StyleBundle("~/bundles/LayoutStyles")
                .Include(
                    "~/Content/master.css",
                    "~/Content/jquery.alerts.css",
                    "~/Content/chosen.css"
                );
            bundles.Add(layoutStylesBundle.UpdateBundleCache());

            // Shares master.css with LayoutStyles but drops jquery.alerts.css and chosen.css, and
            // adds taskevaluation.css.
            var noLayoutStylesBundle = new StyleBundle("~/bundles/NoLayoutStyles")
                .Include(
                    "~/Content/master.css",
                    "~/css/task/taskevaluation.css"
                );
            bundles.Add(noLayoutStylesBundle.UpdateBundleCache());

            // This stylesheet is kept out of LayoutStyles, so it is delivered only where this
            // bundle is rendered.
            var layoutStylesBundle1280 = new StyleBundle("~/bundles/LayoutStyles1280")
                .Include("~/Content/1280.css");
            bundles.Add(layoutStylesBundle1280.UpdateBundleCache());
        }
    }
}
