/*
 * Creates a company from a dynamic edit payload that must wrap a JObject. It validates the input
 * and picks a ServiceDesk path. It gathers custom field values from "FIELD<n>" properties and from
 * Address, Note and Email. The new Company then gets its XML attribute data and search string
 * before saving, and is re-read through Get.
 */
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Toolkit.Helpers;
using AlraNix.Common;
using AlraNix.Domain.Models;
using AlraNix.Security;
using Microsoft.AspNetCore.Authorization;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Security;
using Microsoft.EntityFrameworkCore;
using AlraNix.API.Toolkit;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Mvc;
using Settings = AlraNix.Domain.Models.Settings;

namespace AlraNix.API.Domain.Services
{
    public partial class CompanyService : BaseService, ICompanyService
    {
		[Authorize(Roles = "editusers")]
		public CompanyView Create(AlraNixDataContext dc, IAlraNixPrincipal principal, dynamic companyEdit)
		{
			int? type_id = ObjectHelpers.DynamicToNullableInt32(companyEdit.TypeId);
			// A null type id stops creation before any database access.
			if (type_id == null)
			{
				throw new ArgumentException("Задайте тип компании");
			}

			//название компании
			if (companyEdit.Name == null || string.IsNullOrEmpty((string)companyEdit.Name))
			{
				throw new ArgumentException("Задайте имя компании");
			}

			string path = (string)companyEdit.ServiceDeskPath;
			// An empty path falls back to the "SystemPath" setting; if that setting is also
			// absent, the empty or null path is kept.
			if (string.IsNullOrEmpty(path))
			{
				//путь к ServiceDesk из настройки по-умолчанию
				Settings path_setting = dc.Settings.FirstOrDefault(x => x.Key == "SystemPath");
				if (path_setting != null)
				{
					path = path_setting.Value;
				}
			}

			dynamic dynCompanyEdit = companyEdit;
			// The payload must expose its member names so that the "FIELD" properties can be
			// enumerated; anything else is rejected.
			if (dynCompanyEdit is not IDynamicMetaObjectProvider dynamicProvider) {
				throw new ArgumentException();
            }
            var companyMetaObject = dynamicProvider.GetMetaObject(
                System.Linq.Expressions.Expression.Constant(dynamicProvider)
			    );

			var propNames = companyMetaObject.GetDynamicMemberNames();
			//поля компании
			if (!(companyMetaObject.Value is JObject json))
			{
				throw new ArgumentException();
			}
			var customFields = new Dictionary<int, string>();
			// The prefix is matched case-insensitively and the rest is parsed as the key, so
			// "Field12" maps to 12 and "FieldX" is skipped; "Field12" with "Field012" makes Add
			// throw.
			foreach (var item in propNames.Where(x => x.ToUpper().StartsWith("FIELD")))
			{
				if (int.TryParse(item.Remove(0, 5), out int fieldId) == false)
				{
					continue;
				}
				customFields.Add(fieldId, json.GetValue(item).ToString());
			}

			var identity = (IAlraNixIdentity)principal.Identity;

			List<CompanyField> template = dc.CompanyFields.ToList();
			//поле адрес
			if (companyEdit.Address != null && !string.IsNullOrEmpty((string)companyEdit.Address))
			{
				// The value is stored under the Id of the template whose CustomFieldId is 1. An
				// explicit FIELD entry with that Id wins, and nothing is added when no such
				// template exists; the Note and Email blocks below work the same way.
				int? id = template.FirstOrDefault(x => x.CustomFieldId == 1)?.Id;
				if (id != null && !customFields.ContainsKey((int) id)) 
					customFields.Add((int)id, (string)companyEdit.Address);
			}
			//поле описание
			if (companyEdit.Note != null && !string.IsNullOrEmpty((string)companyEdit.Note))
			{
				int? id = template.FirstOrDefault(x => x.CustomFieldId == 3)?.Id;
				if (id != null && !customFields.ContainsKey((int) id))
					customFields.Add((int)id, (string)companyEdit.Note);
			}
			//поле email
			if (companyEdit.Email != null && !string.IsNullOrEmpty((string)companyEdit.Email))
			{
				int? id = template.FirstOrDefault(x => x.CustomFieldId == 2)?.Id;
				if (id != null && !customFields.ContainsKey((int) id)) 
					customFields.Add((int)id, (string)companyEdit.Email);
			}

			// IsArchive defaults to false when the payload omits it.
			Company company = new Company
			{
				Name = companyEdit.Name,
				ServiceDeskPath = path,
				IsArchive = companyEdit.IsArchive ?? false,
				ParentId = companyEdit.ParentId,
				Domain = companyEdit.Domain,
				TypeId = (int) type_id,
				TimeZone = companyEdit.TimeZone,
				Phone = companyEdit.Phone,
				WEB = companyEdit.WEB,
				CurrentLanguage = companyEdit.CurrentLanguage,
				ContactPersonId = companyEdit.ContactPersonId,
				Changed = DateTime.Now
			};

			//аттрибуты
			company.Data = Company.ConvertAttributesToXml(dc, company, customFields, template);

			// Генерация строки поиска по компании
			company.SearchString = company.GenerateSearchString(dc);

			dc.Companies.Add(company);

			dc.SubmitChanges();

			// A positive Id shows that the save assigned a key; the view is then loaded fresh from
			// the context.
			if (company.Id > 0)
            {
				return this.Get(dc, principal, company.Id);
			}

			throw new Exception("it wasn't succeeded to create the company");
        }
	}
}
