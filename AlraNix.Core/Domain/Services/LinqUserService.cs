/*
 * Creates and updates user records through an AlraNixDataContext that each method opens and
 * disposes itself, and bulk-sets a rule field on all users within a context the caller supplies.
 * Both creation and update check a login-uniqueness switch stored in Settings before saving.
 * Passwords are never stored as given; they pass through RequestHelper.MD5Encode first.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using AlraNix.Domain.Models;
using AlraNix.Common.Helpers;
using System.Linq.Expressions;
using LinqKit;

namespace AlraNix.Domain.Services
{
    public class LinqUserService : IUserService
    {
        public int CreateUser(string login, string name, string password, string email, string customerKey)
        {
            // Each required field is checked in order, so only the first empty one is reported; a
            // null and an empty string fail alike.
            if (string.IsNullOrEmpty(login)) throw new ArgumentException("Поле Логин не заполнено!");
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Поле Имя не заполнено!");
            if (string.IsNullOrEmpty(password)) throw new ArgumentException("Поле Пароль не заполнено!");
            if (string.IsNullOrEmpty(email)) throw new ArgumentException("Поле Email не заполнено!");
            if (string.IsNullOrEmpty(customerKey)) throw new ArgumentException("Поле Код компании не заполнено!");

            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                // SingleOrDefault returns null when no company has this key, and throws if several
                // share it.
                Company company = dc
                    .Companies
                    .SingleOrDefault(c => c.CustomerKey == customerKey);
                if (company == null)
                    throw new ArgumentException(string.Format("Компания с кодом {0} не найдена!", customerKey));

                // The new user's role is always the company's DefaultRole.
                User user = new User
                {
                    Login = login,
                    Name = name,
                    Password = RequestHelper.MD5Encode(password),
                    Email = email,
                    Company = company,
                    Role = company.DefaultRole
                };

                // The switch is the first Settings row whose Key contains "UniqueLogin", and it is
                // on only when its value is "true" in any letter case.
                Settings uniqueLogin = dc.Settings.FirstOrDefault(s => s.Key.IndexOf("UniqueLogin") > -1);
                if (uniqueLogin != null && uniqueLogin.Value.ToUpperInvariant() == "TRUE")
                {
                    // A new user's Id is still 0 here, so any existing row with the same login
                    // blocks creation.
                    if (dc.Users.Any(x => x.Login == user.Login && (x.Id != user.Id || user.Id == 0)))
                    {
                        throw new Exception(string.Format(ResourceHelper.GeneralResource("User.UniqueLogin")));
                    }
                }
                dc.Users.Add(user);
                dc.SubmitChanges();

                return user.Id;
            }
        }

        public void UpdateUser(int id, string name, string password, string email, bool isArchive)
        {
            if (id <= 0) throw new ArgumentException("Идентификатор пользователя должен быть больше нуля.");
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                User user = dc
                    .Users
                    .SingleOrDefault(u => u.Id == id);
                if (user == null)
                    throw new ArgumentException("Пользователь с таким идентификатором не найден в базе.");

                // An empty name, password or email leaves the stored value unchanged, but
                // isArchive is always overwritten.
                if (!string.IsNullOrEmpty(name)) user.Name = name;
                if (!string.IsNullOrEmpty(password))
                    user.Password = RequestHelper.MD5Encode(password);
                if (!string.IsNullOrEmpty(email)) user.Email = email;
                user.IsArchive = isArchive;

                Settings uniqueLogin = dc.Settings.FirstOrDefault(s => s.Key.IndexOf("UniqueLogin") > -1);
                if (uniqueLogin != null && uniqueLogin.Value.ToUpperInvariant() == "TRUE")
                {
                    // The user's own row is excluded via the Id comparison, so keeping an
                    // unchanged login passes.
                    if (dc.Users.Any(x => x.Login == user.Login && (x.Id != user.Id || user.Id == 0)))
                    {
                        throw new Exception(string.Format(ResourceHelper.GeneralResource("User.UniqueLogin")));
                    }
                }
                dc.SubmitChanges();
            }
        }
        public void ResetAllDetectManagerRules(AlraNixDataContext dc, int rule)
        {
            // Changes are only made to the caller's context; nothing is saved until the caller
            // calls SubmitChanges.
            dc.Users.ForEach(u => { u.DetectManagerRule = rule; });
        }
    }
}
