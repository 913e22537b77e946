/*
 * Discovers functional roles once, on first use, by instantiating every class in the loaded
 * assemblies that implements IFunctionalRole and has a public parameterless constructor. The
 * cached instances back lookups by role name and lookups of which roles include a given user on a
 * task.
 */
using AlraNix.Domain.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace AlraNix.Domain.Helpers
{
    public static class FunctionalRoleHelper
    {
        private static readonly IList<AlraNix.Domain.Models.FunctonalRoles.IFunctionalRole> ReturnInstances;

        static FunctionalRoleHelper()
        {
            ReturnInstances = new List<AlraNix.Domain.Models.FunctonalRoles.IFunctionalRole>();
            foreach (var group in (
                from t in new Func<IEnumerable<Type>>(() =>
                {
                    List<Type> types = new List<Type>();
                    // Only assemblies already loaded at first access are scanned; one whose types
                    // cannot be loaded is skipped entirely.
                    foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        try
                        {
                            types.AddRange(assembly.GetTypes());
                        }
                        catch { }
                    }


                    return types;
                }).Invoke()
                where t.GetInterfaces().Contains(typeof(AlraNix.Domain.Models.FunctonalRoles.IFunctionalRole))
                      && t.GetConstructor(Type.EmptyTypes) != null
                select Activator.CreateInstance(t) as AlraNix.Domain.Models.FunctonalRoles.IFunctionalRole
                into x
                group x by x.GetType().Name))
            {
                // When several classes share a simple name, the first one from an assembly other
                // than this one is chosen; if all come from this assembly, none of them is kept.
                if (group.Count() > 1)
                {
                    var notDefault = group.FirstOrDefault(d => d.GetType().Assembly != Assembly.GetExecutingAssembly());
                    if (notDefault != null)
                    {
                        ReturnInstances.Add(notDefault);
                    }
                }
                else
                {
                    ReturnInstances.Add(group.First());
                }
            }
        }

        public static IEnumerable<AlraNix.Domain.Models.FunctonalRoles.IFunctionalRole> GetAllInterfaceImplementations()
        {
            return ReturnInstances;
        }

        public static IEnumerable<string> GetUserRoleNames(Models.AlraNixDataContext dc, Task task, User user)
        {
            // A task without a creator is evaluated as if the user created it.
            var taskCreator = task.Creator ?? user;
            // Runs each role's query and yields the role's class name when the user is among the
            // results; Distinct removes repeats.
            return GetAllInterfaceImplementations().SelectMany(x => 
                x.UsersInRoleQuery(dc, task, taskCreator).Where(u => u.Id == user.Id).Select(u => x.GetType().Name)
            ).Distinct();
        }

        public static List<AlraNix.Domain.Models.FunctonalRoles.IFunctionalRole> GetRolesByNames(string[] names)
        {
            if (names.Length == 0)
            {
                return new List<AlraNix.Domain.Models.FunctonalRoles.IFunctionalRole>();
            }
            return GetAllInterfaceImplementations().Where(i => names.Contains(i.GetType().Name)).ToList();
        }
    }
}
