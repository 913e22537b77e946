using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AlraNix.Domain.Models;
using Task = System.Threading.Tasks.Task;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AlraNix.Tests
{
    /// <summary>The task card as the task type and its workflow allow each role: a client and an executor on a service of their own.</summary>
    [Collection("web")]
    public class TaskRightsTests : IAsyncLifetime
    {
        private readonly WebFixture web;
        private int executor;
        public TaskRightsTests(WebFixture web) => this.web = web;

        public Task InitializeAsync() => Task.CompletedTask;

        /// <summary>The test's executor leaves its seat of the Free plan.</summary>
        public async Task DisposeAsync() => await TaskCardNotificationTests.Archive(await web.SignedIn(), executor);

        private T Db<T>(Func<AlraNixDataContext, T> read)
        {
            using var scope = web.Services.CreateScope();
            return read(scope.ServiceProvider.GetRequiredService<AlraNixDataContext>());
        }

        private record Card(HttpClient Admin, HttpClient Client, HttpClient Executor, int Service, int Type, int Field, string N);

        /// <summary>A service with the administrator, a new client and a new executor (a Free plan seat until the test ends), a copy of
        /// the standard type on it and a text field made on the type designer's form.</summary>
        private async Task<Card> Setup()
        {
            var n = Guid.NewGuid().ToString("N")[..8];
            var admin = await web.SignedIn();
            var api = web.Api();
            await Stub.Read(await api.PostAsync("/api/User", Stub.Json(new { Name = "executor" + n, Login = "executor" + n, Password = "p1", Email = "e" + n + "@x.local", CompanyId = 1, RoleId = 2 })), HttpStatusCode.Created);
            await Stub.Read(await api.PostAsync("/api/User", Stub.Json(new { Name = "client" + n, Login = "client" + n, Password = "p1", Email = n + "@x.local", CompanyId = 1, RoleId = 3 })), HttpStatusCode.Created);
            var (e, cl) = Db(dc => (dc.Users.First(u => u.Login == "executor" + n).Id, dc.Users.First(u => u.Login == "client" + n).Id));
            executor = e;
            var service = int.Parse(Regex.Match((await admin.PostAsync("/service.ivp/save", PageForms.Form("Name", "Rights" + n, "Code", "R" + n, "Enabled", "true", "ParentId", ""))).Headers.Location.ToString(), @"\d+$").Value);
            Assert.True((await api.PostAsync("/api/ServiceUser", Stub.Json(new { ServiceId = service, AddUsers = new[] { new { UserId = 1, RoleId = 1 }, new { UserId = e, RoleId = 2 }, new { UserId = cl, RoleId = 3 } } }))).IsSuccessStatusCode);
            var copy = await admin.PostAsync("/TaskType/Copy", PageForms.Form("TypeId", "1", "Name", "Rights" + n, "IsCopyTypeMainFieldPermissions", "true", "IsBindToTypeServices", "true"));
            var type = IdOf(copy);
            var designer = await admin.GetStringAsync($"/tasktypedesignerfield.ivp/create?typeid={type}");
            var saved = await PageForms.PostForm(admin, designer, "tasktypedesignerfield.ivp/save", ("Name", "Note" + n));
            var field = int.Parse(PageForms.Val(await saved.Content.ReadAsStringAsync(), "id"));
            return new Card(admin, await web.SignedIn("client" + n, "p1"), await web.SignedIn("executor" + n, "p1"), service, type, field, n);
        }

        /// <summary>The field's page posted with the given rows over its own (an input box named is unticked).</summary>
        private static async Task FieldPage(HttpClient admin, int field, params (string, string)[] set)
        {
            var page = await admin.GetStringAsync($"/tasktypefield.ivp/view/{field}");
            var fields = PageForms.BrowserFields(page, "tasktypefield.ivp/save").Where(f => set.All(s => s.Item1 != f.Item1)).Concat(set.Where(s => s.Item2 != null));
            Assert.Equal(HttpStatusCode.Redirect, (await admin.PostAsync("/tasktypefield.ivp/save", PageForms.Form(fields.ToArray()))).StatusCode);
        }

        /// <summary>Posts the card's form (a new task's when id is 0) as the browser shows it, with the given fields filled in.</summary>
        private static async Task<HttpResponseMessage> Save(HttpClient c, Card card, int id, params (string, string)[] filled)
        {
            var page = await c.GetStringAsync(id == 0 ? $"/Task/Create?serviceId={card.Service}&typeId={card.Type}" : $"/Task/View/{id}");
            var fields = PageForms.BrowserFields(page, $"/Task/Save/{id}").Where(f => filled.All(x => x.Item1 != f.Item1)).Concat(filled);
            return await c.PostAsync($"/Task/Save/{id}", PageForms.Form(fields.ToArray()));
        }

        private static int IdOf(HttpResponseMessage r) => int.Parse(Regex.Match(r.Headers.Location.ToString(), @"View/(\d+)").Groups[1].Value);

        private string Value(int task, int field) => Db(dc => dc.TaskFieldValues.Where(v => v.TaskId == task && v.FieldId == field && !v.IsDeleted).Select(v => v.Value).FirstOrDefault());

        [Fact]
        public async Task AFieldHiddenFromTheClientIsReadOnlyForTheExecutorAndKeepsItsValue()
        {
            var card = await Setup();
            await FieldPage(card.Admin, card.Field, ("r_role_3", "null"), ("r_role_2", "False"));
            var id = IdOf(await Save(card.Client, card, 0, ("Name", "T" + card.N), ("field" + card.Field, "first")));
            Assert.DoesNotContain($"name=\"field{card.Field}\"", await card.Client.GetStringAsync($"/Task/View/{id}"));
            Assert.Contains($"name=\"field{card.Field}\" value=\"first\" disabled=\"disabled\"", await card.Executor.GetStringAsync($"/Task/View/{id}"));
            Assert.Equal(HttpStatusCode.Redirect, (await Save(card.Executor, card, id, ("field" + card.Field, "second"))).StatusCode);
            Assert.Equal("first", Value(id, card.Field));
        }

        [Fact]
        public async Task ARequiredFieldIsAskedForAndTakenFilled()
        {
            var card = await Setup();
            await FieldPage(card.Admin, card.Field, ("IsRequired", "true"));
            var r = await Save(card.Admin, card, 0, ("Name", "T" + card.N));
            Assert.Contains($"The field &quot;Note{card.N}&quot; is required", await r.Content.ReadAsStringAsync());
            Assert.False(Db(dc => dc.Tasks.Any(t => t.Name == "T" + card.N)));
            var id = IdOf(await Save(card.Admin, card, 0, ("Name", "T" + card.N), ("field" + card.Field, "given")));
            Assert.Equal("given", Value(id, card.Field));
        }

        [Fact]
        public async Task TheClientsPriorityAndDeadlineAreKeptWhileTheExecutorsAreStored()
        {
            var card = await Setup();
            var id = IdOf(await Save(card.Client, card, 0, ("Name", "T" + card.N)));
            var page = await card.Client.GetStringAsync($"/Task/View/{id}");
            Assert.Matches("name=\"PriorityId\" disabled=\"disabled\"", page);
            Assert.Matches("name=\"Deadline\" value=\"[^\"]*\" disabled=\"disabled\"", page);
            Assert.Matches("name=\"Name\" value=\"[^\"]*\" size=\"80\" disabled=\"disabled\"", page);
            Assert.Contains("name=\"Description\" rows=\"6\" cols=\"80\" disabled=\"disabled\"", page);
            var before = Db(dc => dc.Tasks.AsNoTracking().Where(t => t.Id == id).Select(t => new { t.PriorityId, t.Deadline }).First());
            Assert.Equal(HttpStatusCode.Redirect, (await Save(card.Client, card, id, ("PriorityId", "3"), ("Deadline", "2031-05-07T09:30"))).StatusCode);
            Assert.Equal(before, Db(dc => dc.Tasks.AsNoTracking().Where(t => t.Id == id).Select(t => new { t.PriorityId, t.Deadline }).First()));
            Assert.Equal(HttpStatusCode.Redirect, (await Save(card.Executor, card, id, ("PriorityId", "3"), ("Deadline", "2031-05-07T09:30"))).StatusCode);
            var after = Db(dc => dc.Tasks.AsNoTracking().First(t => t.Id == id));
            Assert.Equal((3, (DateTime?)new DateTime(2031, 5, 7, 9, 30, 0)), (after.PriorityId, after.Deadline));
        }

        [Fact]
        public async Task TheClientsForbiddenStatusIsRefusedWhileCancelledMovesTheTask()
        {
            var card = await Setup();
            var id = IdOf(await Save(card.Client, card, 0, ("Name", "T" + card.N)));
            var r = await Save(card.Client, card, id, ("StatusId", "2"));
            Assert.Contains("The transition to the status &quot;In progress&quot; is not allowed", await r.Content.ReadAsStringAsync());
            Assert.Equal(1, Db(dc => dc.Tasks.AsNoTracking().First(t => t.Id == id).StatusId));
            Assert.Equal(HttpStatusCode.Redirect, (await Save(card.Client, card, id, ("StatusId", "6"), ("CurrentComment", "not needed"))).StatusCode);
            Assert.Equal(6, Db(dc => dc.Tasks.AsNoTracking().First(t => t.Id == id).StatusId));
        }

        [Fact]
        public async Task ATransitionIsRefusedWithoutTheFieldItRequiresAndMadeWithIt()
        {
            var card = await Setup();
            var id = IdOf(await Save(card.Admin, card, 0, ("Name", "T" + card.N)));
            // New -> In progress for the administrator's role requires the field (no page sets it).
            var required = Db(dc =>
            {
                var x = new WorkflowTransitionRequiredTaskTypeField { WorkflowStatusMatrixId = dc.WorkflowStatusMatrixes.First(m => m.WorkflowId == 1 && m.FromStatusId == 1 && m.ToStatusId == 2 && m.RoleId == 1).Id, TaskTypeFieldId = card.Field };
                dc.Add(x);
                dc.SaveChanges();
                return x.Id;
            });
            try
            {
                var r = await Save(card.Admin, card, id, ("StatusId", "2"));
                Assert.Contains($"The field &quot;Note{card.N}&quot; is required", await r.Content.ReadAsStringAsync());
                Assert.Equal(1, Db(dc => dc.Tasks.AsNoTracking().First(t => t.Id == id).StatusId));
                Assert.Equal(HttpStatusCode.Redirect, (await Save(card.Admin, card, id, ("StatusId", "2"), ("field" + card.Field, "done"))).StatusCode);
                Assert.Equal(2, Db(dc => dc.Tasks.AsNoTracking().First(t => t.Id == id).StatusId));
            }
            finally
            {
                Db(dc => dc.Database.ExecuteSql($"DELETE FROM \"WorkflowTransitionRequiredTaskTypeField\" WHERE \"Id\" = {required}"));
            }
        }

        [Fact]
        public async Task AFieldMadeOnTheDesignersFormHasTheRightsGivenToTwoRoles()
        {
            var admin = await web.SignedIn();
            var n = Guid.NewGuid().ToString("N")[..8];
            var copy = await admin.PostAsync("/TaskType/Copy", PageForms.Form("TypeId", "1", "Name", "Design" + n, "IsCopyTypeMainFieldPermissions", "true", "IsBindToTypeServices", "true"));
            var type = IdOf(copy);
            var designer = await admin.GetStringAsync($"/tasktypedesignerfield.ivp/create?typeid={type}");
            var fields = PageForms.BrowserFields(designer, "tasktypedesignerfield.ivp/save").Where(f => f.Item1 != "Name" && f.Item1 != "r_role_3" && f.Item1 != "r_irole_3" && f.Item1 != "r_role_2")
                .Concat(new[] { ("Name", "Design" + n), ("r_role_3", "null"), ("r_role_2", "False") });
            var field = int.Parse(PageForms.Val(await (await admin.PostAsync("/tasktypedesignerfield.ivp/save", PageForms.Form(fields.ToArray()))).Content.ReadAsStringAsync(), "id"));
            var rights = Db(dc => dc.TaskTypeFieldPermissions.Where(p => p.FieldId == field).ToDictionary(p => p.RoleId, p => (p.CanEdit, p.CanInput)));
            Assert.Equal(((bool?)null, false), rights[3]);
            Assert.Equal(((bool?)false, true), rights[2]);
            Assert.Equal(((bool?)true, true), rights[1]);
        }
    }
}
