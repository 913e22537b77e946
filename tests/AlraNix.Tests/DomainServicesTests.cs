using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Table;
using AlraNix.Domain.Models;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Security;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.Notifications;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using OfficeOpenXml;
using Xunit;

namespace AlraNix.Tests
{
    /// <summary>The services the web start registers (AutofacConfig), resolved from the program's container.</summary>
    [Collection("web")]
    public class DomainServicesTests
    {
        private readonly WebFixture web;
        public DomainServicesTests(WebFixture web) => this.web = web;

        private void InScope(Action<IServiceProvider, AlraNixDataContext, AlraNixPrincipal> act)
        {
            using var scope = web.Services.CreateScope();
            var dc = scope.ServiceProvider.GetRequiredService<AlraNixDataContext>();
            act(scope.ServiceProvider, dc, new AlraNixPrincipal(new AlraNixIdentity(dc.Users.Single(u => u.Login == "admin"), dc), new[] { "editfilters" }));
        }

        [Fact]
        public void TableStateReadsItsColumnsSavesAFilterThatTheTaskFilterServiceReadsAndDeletesIt()
        {
            InScope((sp, dc, p) =>
            {
                var states = sp.GetRequiredService<ITableStateService>();
                var state = states.GetConfiguredTableState("~/xml/task.xml", "task", "list");
                Assert.Equal("Id", state.PrimaryKey);
                state.State["tb_columns"] = "Name,StatusName";
                state.State["tb_orderby"] = "Name desc";
                states.InitColumns(state.Columns, state.State);
                var name = state.Columns.Single(c => c.Id == "Name");
                Assert.True(name.Visible && name.Order < state.Columns.Single(c => c.Id == "StatusName").Order);
                Assert.Equal(SortDirection.Descending, name.SortDirection);
                var title = "state " + Guid.NewGuid();
                states.SaveState(dc, new SaveStateFilterView { FilterName = title, CommonFilter = true }, state, p);
                int id = state.StateId.Value;
                Assert.Contains(states.GetSavedStates(dc, "task", ((AlraNixIdentity)p.Identity).Id, 0), s => s.Id == id && s.Public);
                var http = sp.GetRequiredService<IHttpContextAccessor>();
                http.HttpContext = new DefaultHttpContext();
                var applied = states.GetTableState(null, dc, "task", "vengine", (AlraNixIdentity)p.Identity, id);
                http.HttpContext = null;
                Assert.Equal(("Name desc", id.ToString()), (applied.State["tb_orderby"], applied.State["tb_stateid"]));
                var filters = sp.GetRequiredService<ITaskFilterService>();
                Assert.Equal(title, filters.GetFilterName(dc, id));
                Assert.Contains("Name desc", filters.GetFilter(dc, id));
                Assert.Throws<ArgumentException>(() => states.SaveState(dc, new SaveStateFilterView(), state, p));
                states.DeleteState(dc, id, "task");
                Assert.Equal("", filters.GetFilterName(dc, id));
            });
        }

        [Fact]
        public void ExcelServiceWritesTitlesValuesAndTypedCells()
        {
            InScope((sp, dc, p) =>
            {
                var dt = new DataTable();
                dt.Columns.Add("Name");
                dt.Columns.Add("Cost");
                dt.Rows.Add("a &amp; b", "2.5");
                var cols = new[] { new Column { Id = "Name", Title = "<b>Name</b>" }, new Column { Id = "Cost", Title = "Cost", ExcelDataType = "NUMERIC", CountTotal = true } };
                using var xls = new ExcelPackage(sp.GetRequiredService<IExcelService>().ExportTable(dt, cols, new Dictionary<string, decimal> { ["Cost"] = 7.25m }));
                var ws = xls.Workbook.Worksheets.First();
                Assert.Equal("Name", ws.Cells[1, 1].Text);
                Assert.Equal("a & b", ws.Cells[2, 1].Value);
                Assert.Equal(2.5, ws.Cells[2, 2].Value);
                Assert.Equal(7.25, ws.Cells[3, 2].Value);
            });
        }

        [Fact]
        public async System.Threading.Tasks.Task ExecutorGroupServiceSavesItsExecutorsFindsUsersAndDeletes()
        {
            using var scope = web.Services.CreateScope();
            var sp = scope.ServiceProvider;
            var dc = sp.GetRequiredService<AlraNixDataContext>();
            var identity = new AlraNixIdentity(dc.Users.Single(u => u.Login == "admin"), dc);
            var groups = sp.GetRequiredService<ExecutorGroupService>();
            int id = await groups.Update(new ExecutorGroupSubmitModel { Name = "group " + Guid.NewGuid(), eids = new[] { identity.Id }, oids = new int[0], cids = new int[0], groupoperators = new int[0] }, identity);
            Assert.Equal(new[] { identity.Id }, groups.GetExecutors(id).Select(e => e.UserId));
            Assert.Contains("|" + identity.Id + "|", groups.FindUsers("admin"));
            Assert.Equal("", groups.FindUsers(""));
            groups.Delete(new[] { id });
            Assert.False(sp.GetRequiredService<AlraNixDataContext>().ExecutorGroups.Any(g => g.Id == id));
        }

        [Fact]
        public async System.Threading.Tasks.Task ServiceCategoryServiceLinksListsArchivesAndUnlinksACategory()
        {
            using var scope = web.Services.CreateScope();
            var sp = scope.ServiceProvider;
            var dc = sp.GetRequiredService<AlraNixDataContext>();
            var p = new AlraNixPrincipal(new AlraNixIdentity(dc.Users.Single(u => u.Login == "admin"), dc), new string[0]);
            var name = "cat" + Guid.NewGuid().ToString("N");
            int id = await sp.GetRequiredService<CategoryService>().Update(new CategorySubmitModel { Name = name }, (AlraNixIdentity)p.Identity);
            var links = sp.GetRequiredService<ServiceCategoryService>();
            Assert.Equal("{ success = True }", links.AddCategories(1, new[] { id }, p).ToString());
            var state = sp.GetRequiredService<ITableStateService>().GetConfiguredTableState(null, "servicecategory", "list");
            state.SearchString = name;
            Assert.Equal(1, links.TableWithService(1, state).Data.Rows.Count);
            links.SetCategoriesArchive(1, new[] { id }, true, false, p);
            links.SetCategoryDefault(1, id, true, p);
            var read = sp.GetRequiredService<AlraNixDataContext>();
            Assert.True(read.ServiceCategories.Any(sc => sc.ServiceId == 1 && sc.CategoryId == id && sc.IsArchive && sc.IsDefault));
            links.DeleteCategories(1, new[] { id });
            Assert.False(read.ServiceCategories.Any(sc => sc.CategoryId == id));
            sp.GetRequiredService<CategoryService>().Delete(new[] { id });
        }

        [Fact]
        public void CategoryCoordinationLoginSettingsAndDeviceServicesDoTheirWork()
        {
            InScope((sp, dc, p) =>
            {
                Assert.Equal(5, sp.GetRequiredService<ICategoryService>().CreateWithParent(5, (AlraNixIdentity)p.Identity).ParentId);
                Assert.Equal(404, Assert.Throws<AlraNixWebException>(() => sp.GetRequiredService<ICoordinationListService>().GetPrintViewModel(dc, int.MaxValue, p)).StatusCode);
                var login = sp.GetRequiredService<ILoginService>();
                Assert.Equal(LoginStringType.Email, login.GetLoginStringType("a.b@example.com"));
                Assert.Equal(LoginStringType.Phone, login.GetLoginStringType("+79001234567"));
                Assert.Equal(((AlraNixIdentity)p.Identity).Id, dc.Users.Single(login.GetUserWhere("ADMIN", null)).Id);
                Assert.False(login.Need2Fa(((AlraNixIdentity)p.Identity).Id, false, dc).Result);
                Assert.Equal(10240, sp.GetRequiredService<ISettingsService>().GetFromDatabase<int>("maxfilesize"));
            });
        }
            [Fact]
        public void TaskFileServiceStoresAFieldFileLzmaCompressedAndTheDeviceServiceReadsTheAgent()
        {
            InScope((sp, dc, p) =>
            {
                var http = sp.GetRequiredService<IHttpContextAccessor>();
                var field = new TaskTypeField { TypeId = 1, FieldTypeId = (int)Domain.FieldType.File };
                dc.TaskTypeFields.Add(field);
                dc.SubmitChanges();
                try
                {
                    var data = System.Text.Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("field file ", 50)));
                    var ctx = new DefaultHttpContext();
                    ctx.Request.Headers.UserAgent = "Mozilla/5.0 (Linux; Android 11; Pixel)";
                    ctx.Request.ContentType = "multipart/form-data; boundary=x";
                    ctx.Request.Form = new FormCollection(null, new FormFileCollection { new FormFile(new System.IO.MemoryStream(data), 0, data.Length, "field" + field.Id, "note.txt") });
                    http.HttpContext = ctx;
                    Assert.Equal(Domain.DeviceOS.Android, sp.GetRequiredService<IDetectDeviceOSService>().GetDeviceOS());
                    Assert.Equal("11", sp.GetRequiredService<IDetectDeviceOSService>().GetDeviceOSVersion());
                    var task = new Domain.Models.Task { TypeId = 1 };
                    var ev = NotificationEvent.None; var cols = UpdatedColumns.None;
                    new TaskFileService().UploadFiles(dc, task, 10240, ref ev, ref cols, (AlraNixIdentity)p.Identity, new int[0]);
                    var file = task.TaskFiles.Single(f => f.FieldId == field.Id);
                    Assert.True(file.Data.Length < data.Length);
                    Assert.Equal(data, LZMA.Extractor.ExtractBytes(file.Data));
                    Assert.Contains(field.Id + "|note.txt", task.AdditionalFiles);
                }
                finally
                {
                    http.HttpContext = null;
                    dc.TaskTypeFields.Remove(field);
                    dc.SubmitChanges();
                }
                Assert.Null(sp.GetRequiredService<IDetectDeviceOSService>().GetDeviceOS());
            });
        }

        [Fact]
        public void SourceReportGroupOfAServiceOwnerHoldsOnlyTheTasksOfTheServicesHeOwns()
        {
            InScope((sp, dc, p) =>
            {
                // The owner of one service who is a substitute on another, each with a task.
                var mark = "own" + Guid.NewGuid().ToString("N").Substring(0, 8);
                var owner = new User { Name = "O" + mark, Login = "o" + mark, RoleId = 3, CompanyId = 1 };
                foreach (var substitute in new[] { false, true })
                    dc.Tasks.Add(new Domain.Models.Task { Name = mark, CreatorId = 1, PriorityId = 1, StatusId = 1, TypeId = 1, Created = DateTime.Now, Version = 1, Service = new Service { BreadCrumbs = "", DefaultPriorityId = 2,
                        NameXml = new System.Xml.Linq.XElement("Language", new System.Xml.Linq.XElement("En", mark)), ServiceOwners = { new ServiceOwner { User = owner, IsSubstitute = substitute } } } });
                dc.SaveChanges();
                var groups = Mvc.Helpers.SourceReportHelper.GenerateQuery(dc, dc.Tasks.Where(t => t.Name == mark), Mvc.Enums.ReprotType.GroupInTheRows, Mvc.Enums.ReportGroupProperty.ServiceOwner);
                Assert.Equal(1, groups.Single(g => g.Id == owner.Id).Tasks.Count());
            });
        }
    }
}
