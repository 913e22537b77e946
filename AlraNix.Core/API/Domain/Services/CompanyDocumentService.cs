/*
 * Lists, reads, creates and updates company documents held in AlraNixDataContext. Unless the
 * principal has the "showusersall" role, every query is limited to companies whose Path starts
 * with the caller's own company Path. GetAll builds one IQueryable and narrows it by that scope,
 * by the private filter helper and by a free-text search. It then counts and pages the result
 * through the inherited Paginate, Page, PageSize, Count and CountOnPage state, and projects only
 * the requested fields into dynamic objects. Create and Update take a dynamic payload and move an
 * uploaded ApiTempFiles row into a CompanyDocumentFile, deleting the temp row in the same
 * SubmitChanges. Create returns its result through Get. Dates go from the caller's TimeZoneId to
 * server local time on input and back to the caller's zone on output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using AlraNix.API.Domain.Models;
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Toolkit.Helpers;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Helpers;
using AlraNix.Security;
using Microsoft.AspNetCore.Authorization;

namespace AlraNix.API.Domain.Services;

public class CompanyDocumentService: BaseService, ICompanyDocumentService
{
    /// <summary>
    /// Each non-null criterion adds one more Where, so all given criteria must hold together, and a
    /// null filter returns the query unchanged. Caller-supplied instants are converted from
    /// identity.TimeZoneId to the server's local zone before comparing, because Created and Changed
    /// are stored from DateTime.Now in local time.
    /// </summary>
    private IQueryable<CompanyDocument> FilterCompanyDocumentList(AlraNixDataContext dc, IAlraNixIdentity identity, IQueryable<CompanyDocument> documentlist, CompanyDocumentFilter? filter)
    {
        if (filter != null) {
            if(filter.TypeId != null) {
                documentlist = documentlist.Where(x => x.CompanyDocumentTypeId == filter.TypeId.Value);
            }
            if(filter.IsActive != null) {
                documentlist = documentlist.Where(x => x.IsActive == filter.IsActive.Value);
            }
            // ArrayOfCompanyIds is read without a null check, so a filter must carry an array. An
            // empty array adds no company restriction.
            if (filter.ArrayOfCompanyIds.Length != 0)
            {
                documentlist = documentlist.Where(x => filter.ArrayOfCompanyIds.Contains(x.CompanyId));
            }
            if(filter.ChangedLessThan != null) {
                // The LessThan and MoreThan bounds are inclusive (<= and >=).
                documentlist = documentlist.Where(x => x.Changed <= FormatHelper.ConvertToTimeZone(filter.ChangedLessThan.Value, identity.TimeZoneId, TimeZoneInfo.Local.Id));
            }
            if (filter.ChangedMoreThan != null)
            {
                documentlist = documentlist.Where(x => x.Changed >= FormatHelper.ConvertToTimeZone(filter.ChangedMoreThan.Value, identity.TimeZoneId, TimeZoneInfo.Local.Id));
            }
            if (filter.Changed != null)
            {
                // An exact-day criterion becomes a half-open range in the caller's zone: from
                // midnight of that day up to, but not including, midnight of the next day. Any
                // time of day in the filter value is dropped by .Date.
                documentlist = documentlist.Where(t => t.Changed >= FormatHelper.ConvertToTimeZone(filter.Changed.Value.Date, identity.TimeZoneId, TimeZoneInfo.Local.Id) 
                    && t.Changed < FormatHelper.ConvertToTimeZone(filter.Changed.Value.Date.AddDays(1), identity.TimeZoneId, TimeZoneInfo.Local.Id));
            }
            if (filter.CreatedLessThan != null)
            {
                documentlist = documentlist.Where(x => x.Created <= FormatHelper.ConvertToTimeZone(filter.CreatedLessThan.Value, identity.TimeZoneId, TimeZoneInfo.Local.Id));
            }
            if (filter.CreatedMoreThan != null)
            {
                documentlist = documentlist.Where(x => x.Created >= FormatHelper.ConvertToTimeZone(filter.CreatedMoreThan.Value, identity.TimeZoneId, TimeZoneInfo.Local.Id));
            }
            if (filter.Created != null)
            {
                documentlist = documentlist.Where(t => t.Created >= FormatHelper.ConvertToTimeZone(filter.Created.Value.Date , identity.TimeZoneId, TimeZoneInfo.Local.Id) 
                    && t.Created < FormatHelper.ConvertToTimeZone(filter.Created.Value.Date.AddDays(1), identity.TimeZoneId, TimeZoneInfo.Local.Id));
            }
            if (filter.DateBeginLessThan != null)
            {
                // DateBegin and DateEnd are nullable, so rows without a value never pass any
                // DateBegin or DateEnd criterion.
                documentlist = documentlist.Where(x => x.DateBegin != null && x.DateBegin <= FormatHelper.ConvertToTimeZone(filter.DateBeginLessThan.Value, identity.TimeZoneId, TimeZoneInfo.Local.Id));
            }
            if (filter.DateBeginMoreThan != null)
            {
                documentlist = documentlist.Where(x => x.DateBegin != null && x.DateBegin >= FormatHelper.ConvertToTimeZone(filter.DateBeginMoreThan.Value, identity.TimeZoneId, TimeZoneInfo.Local.Id));
            }
            if (filter.DateBegin != null)
            {
                documentlist = documentlist.Where(t => t.DateBegin != null && t.DateBegin >= FormatHelper.ConvertToTimeZone(filter.DateBegin.Value.Date , identity.TimeZoneId, TimeZoneInfo.Local.Id) 
                    && t.DateBegin < FormatHelper.ConvertToTimeZone(filter.DateBegin.Value.Date.AddDays(1), identity.TimeZoneId, TimeZoneInfo.Local.Id));
            }
            if (filter.DateEndLessThan != null)
            {
                documentlist = documentlist.Where(x => x.DateEnd != null && x.DateEnd <= FormatHelper.ConvertToTimeZone(filter.DateEndLessThan.Value, identity.TimeZoneId, TimeZoneInfo.Local.Id));
            }
            if (filter.DateEndMoreThan != null)
            {
                documentlist = documentlist.Where(x => x.DateEnd != null && x.DateEnd >= FormatHelper.ConvertToTimeZone(filter.DateEndMoreThan.Value, identity.TimeZoneId, TimeZoneInfo.Local.Id));
            }
            if (filter.DateEnd != null)
            {
                documentlist = documentlist.Where(t => t.DateEnd != null && t.DateEnd >= FormatHelper.ConvertToTimeZone(filter.DateEnd.Value.Date , identity.TimeZoneId, TimeZoneInfo.Local.Id) 
                    && t.DateEnd < FormatHelper.ConvertToTimeZone(filter.DateEnd.Value.Date.AddDays(1), identity.TimeZoneId, TimeZoneInfo.Local.Id));
            }
            // Case-insensitive substring match: both sides are lower-cased. FileName is compared
            // with the stored Name column.
            if (!string.IsNullOrEmpty(filter.FileName))
            {
                documentlist = documentlist.Where(x => x.Name.ToLower().Contains(filter.FileName.ToLower()));
            }
            if (!string.IsNullOrEmpty(filter.NameFromUser))
            {
                documentlist = documentlist.Where(x => x.NameFromUser.ToLower().Contains(filter.NameFromUser.ToLower()));
            }
        }
        return documentlist;
    }
    /// <summary>
    /// Returns one page of documents in the caller's scope, with only the requested fields and a
    /// Paginator describing the page.
    /// </summary>
    [Authorize(Roles = "viewusers,editusers")]
    public CompanyDocumentListView GetAll(
        AlraNixDataContext dc, IAlraNixPrincipal principal, string? fields = null, CompanyDocumentFilter? companyDocumentfilter = null,
        string? search = null, int pagesize = 25, int page = 1)
    {
        var identity = principal.Identity as IAlraNixIdentity;
        var showAllUsers = principal.IsInRole("showusersall");
        var documentList = dc.CompanyDocuments.AsQueryable();
        var path = "";
        // When the caller's company is not found, path stays empty, and StartsWith("") matches
        // every company, so the scope is not narrowed.
        if (!showAllUsers)
        {
            var user = dc.Companies.SingleOrDefault(c => c.Id == identity!.CompanyId);
            if (user != null)
                path = user.Path;
            documentList = documentList
                .Where(c => c.Company.Path.StartsWith(path));
        }

        // identity is dereferenced with !, so the principal's Identity must be an
        // IAlraNixIdentity.
        documentList = FilterCompanyDocumentList(dc, identity!, documentList, companyDocumentfilter);
        
        // The search matches a substring of either the file name or the user-given name, ignoring
        // case, and is combined with the filter above.
        if (!string.IsNullOrEmpty(search))
        {
            documentList = documentList
                .Where(u => u.Name.ToLower().Contains(search.ToLower())
                || u.NameFromUser.ToLower().Contains(search.ToLower()));
        }

        // Sort order is type id descending, then Name, then active before inactive (false sorts
        // before true, so descending puts true first). TypeName is localized through
        // ResourceHelper under the key "Company.<type name>".
        var result = documentList
            .OrderByDescending(c => c.CompanyDocumentTypeId)
            .ThenBy(c => c.Name)
            .ThenByDescending(c => c.IsActive)
                .Select(c => new CompanyDocumentView
                {
                    Id = c.Id,
                    NameFromUser = c.NameFromUser,
                    CompanyId = c.CompanyId,
                    CompanyFullName = c.Company.FullName,
                    Changed = c.Changed,
                    Created = c.Created,
                    DateBegin = c.DateBegin,
                    DateEnd = c.DateEnd,
                    CreatorId = c.CreatorId,
                    CreatorName = c.User.Name,
                    EditorId = c.EditorId,
                    EditorName = c.Editor.Name,
                    IsActive = c.IsActive,
                    FileId = c.FileId,
                    FileName = c.Name,
                    TypeId = c.CompanyDocumentTypeId,
                    TypeName = ResourceHelper.GeneralResource($"Company.{c.CompanyDocumentType.Name}")
                });

        List<string> fl;
        // With no fields argument every CompanyDocumentView property is returned. Otherwise the
        // list is comma-separated with spaces removed and matched case-sensitively, e.g.
        // "FileName, TypeId" gives ["FileName","TypeId"]. Unknown names are ignored.
        if (fields == null)
        {
            fl = typeof(CompanyDocumentView).GetProperties()
               .Select(x => x.Name).ToList();
        }
        else
        {
            fl = fields.Replace(" ", "").Split(',').ToList();
        }

        bool fileNameField = fl.Contains("FileName");
        bool nameFromUserField = fl.Contains("NameFromUser");
        bool isActiveField = fl.Contains("IsActive");
        bool companyIdField = fl.Contains("CompanyId");
        bool companyFullNameField = fl.Contains("CompanyFullName");
        bool changedField = fl.Contains("Changed");
        bool createdField = fl.Contains("Created");
        bool dateBeginField = fl.Contains("DateBegin");
        bool dateEndField = fl.Contains("DateEnd");
        bool creatorIdField = fl.Contains("CreatorId");
        bool creatorNameField = fl.Contains("CreatorName");
        bool editorIdField = fl.Contains("EditorId");
        bool editorNameField = fl.Contains("EditorName");
        bool fileIdField = fl.Contains("FileId");
        bool typeIdField = fl.Contains("TypeId");
        bool typeNameField = fl.Contains("TypeName");

        // The count runs as its own query over the filtered set before paging, so Count covers
        // every match, not just the page.
        Count = result.Count();

        // Skip and Take below read Page and PageSize after Paginate, so it must run first. For
        // example, page 3 with size 25 skips 50 rows and takes 25.
        Paginate(Count, pagesize, page);

        var pageItems = result
            .Skip((Page - 1) * PageSize)
            .Take(PageSize);

        var docs = new List<dynamic>();

        // Enumerating pageItems runs the paged query. Id is always present, and every other member
        // is added only when requested, so absent fields are missing from the output rather than
        // null.
        foreach (var item in pageItems)
        {
            dynamic res = new System.Dynamic.ExpandoObject();
            res.Id = item.Id;
            if (fileNameField)
                res.FileName = item.FileName;
            if (nameFromUserField)
                res.NameFromUser = item.NameFromUser;
            if (isActiveField)
                res.IsActive = item.IsActive;
            if (companyIdField)
                res.CompanyId = item.CompanyId;
            if (companyFullNameField)
                res.CompanyFullName = item.CompanyFullName;
            // Stored server-local times are converted back to the caller's time zone for output.
            if (changedField)
                res.Changed = FormatHelper.ConvertToTimeZone(item.Changed, identity!.TimeZoneId);
            if (createdField)
                res.Created = FormatHelper.ConvertToTimeZone(item.Created, identity!.TimeZoneId);
            if (dateBeginField)
                res.DateBegin = FormatHelper.ConvertToTimeZone(item.DateBegin, identity!.TimeZoneId);
            if (dateEndField)
                res.DateEnd = FormatHelper.ConvertToTimeZone(item.DateEnd, identity!.TimeZoneId);
            if (creatorIdField)
                res.CreatorId = item.CreatorId;
            if (creatorNameField)
                res.CreatorName = item.CreatorName;
            if (editorIdField)
                res.EditorId = item.EditorId;
            if (editorNameField)
                res.EditorName = item.EditorName;
            if (fileIdField)
                res.FileId = item.FileId;
            if (typeIdField)
                res.TypeId = item.TypeId;
            if (typeNameField)
                res.TypeName = item.TypeName;
            docs.Add(res);
            // CountOnPage grows by one per returned item and is copied into the Paginator below.
            CountOnPage++;
        }

        var ret = new
        {
            CompanyDocuments = docs,
           
        };

        var paginator = new Paginator
        {
            Count = Count,
            Page = Page,
            PageCount = PageCount,
            PageSize = PageSize,
            CountOnPage = CountOnPage
        };

        return new CompanyDocumentListView { CompanyDocuments = ret.CompanyDocuments, Paginator = paginator };
    }
    /// <summary>
    /// Returns null when the document does not exist or lies outside the caller's company scope, so
    /// the two cases look the same.
    /// </summary>
    [Authorize(Roles = "viewusers,editusers")]
    public CompanyDocumentView? Get(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal, int id)
    {
        var identity = principal.Identity as IAlraNixIdentity;
        // Throws only when the identity is present, its Id differs from the requested id, and the
        // principal has neither "viewusers" nor "editusers".
        if(identity != null && identity.Id != id && !principal.IsInRole("viewusers") && !principal.IsInRole("editusers")) 
        {
            throw new Exception("Access denied");
        }
        var showAllUsers = principal.IsInRole("showusersall");
        var path = "";
        if (!showAllUsers)
        {
            var user = alraNixDataContext.Companies.SingleOrDefault(c => c.Id == identity!.CompanyId);
            if (user != null)
                path = user.Path;
        }
        // With showAllUsers true the Path test is short-circuited inside the query, so any company
        // matches.
        var doc = alraNixDataContext.CompanyDocuments
                .Where(c => c.Id == id && (showAllUsers || c.Company.Path.StartsWith(path)))
                .FirstOrDefault();
        if (doc == null)
            return null;
        // Company, CompanyDocumentType, User and Editor are navigations on the loaded entity.
        // Create relies on them being loaded here.
        var result = new CompanyDocumentView()
        {
            Id = doc.Id,
            FileName = doc.Name,
            CompanyFullName = doc.Company.FullName,
            IsActive = doc.IsActive,
            TypeName = ResourceHelper.GeneralResource($"Company.{doc.CompanyDocumentType.Name}"),
            TypeId = doc.CompanyDocumentTypeId,
            CreatorId = doc.CreatorId,
            CreatorName = doc.User.Name,
            EditorId = doc.EditorId,
            EditorName = doc.Editor.Name,
            CompanyId = doc.CompanyId,
            FileId = doc.FileId,
            NameFromUser = doc.NameFromUser,
            Changed = FormatHelper.ConvertToTimeZone(doc.Changed, identity!.TimeZoneId),
            Created = FormatHelper.ConvertToTimeZone(doc.Created, identity!.TimeZoneId),
            DateBegin = FormatHelper.ConvertToTimeZone(doc.DateBegin, identity!.TimeZoneId),
            DateEnd = FormatHelper.ConvertToTimeZone(doc.DateEnd, identity!.TimeZoneId)
        };
        return result;
    }
    /// <summary>
    /// Validates company, file and type in that order, then dates for type 2, so the first missing
    /// value decides which error is thrown. A type of 0 or above 2 is rejected.
    /// </summary>
    [Authorize(Roles = "editusers")]
    public CompanyDocumentView Create(AlraNixDataContext dc, IAlraNixPrincipal principal, dynamic documentEdit)
    {
        int? companyId = ObjectHelpers.DynamicToNullableInt32(documentEdit.CompanyId);
        if(companyId == null) 
            throw new ArgumentException("Задайте компанию.");
        int? fileId = ObjectHelpers.DynamicToNullableInt32(documentEdit.FileId);
        if (fileId == null) 
            throw new ArgumentException("Не указан прикладываемый файл");
        int? typeId = ObjectHelpers.DynamicToNullableInt32(documentEdit.TypeId);
        if (typeId == null) 
            throw new ArgumentException("Задайте тип документа");
        if(typeId.Value == 0 || typeId.Value > 2)
            throw new ArgumentException("Указан не верный тип документа");
        var identity = (IAlraNixIdentity)principal.Identity;
        // Payload dates are read in the caller's time zone and stored as server local time.
        DateTime? dateBegin = ObjectHelpers.DynamicToNullableDateTime(documentEdit.DateBegin, identity.TimeZoneId, TimeZoneInfo.Local.Id);
        DateTime? dateEnd = ObjectHelpers.DynamicToNullableDateTime(documentEdit.DateEnd, identity.TimeZoneId, TimeZoneInfo.Local.Id);
        // Type 2 requires both a begin and an end date. Other types accept them when given.
        if (typeId.Value == 2)
        {
            if (dateBegin == null || dateEnd == null)
                throw new ArgumentException("Укажите начало и конец действия договора");
        }
        var showAllUsers = principal.IsInRole("showusersall");
        var path = "";
        if (!showAllUsers)
        {
            var user = dc.Companies.SingleOrDefault(c => c.Id == identity.CompanyId);
            if (user != null)
                path = user.Path;
        }
        // The target company must exist and lie within the caller's scope, worked out the same way
        // as in GetAll.
        if (!dc.Companies.Any(c=> c.Id == companyId.Value && (showAllUsers || c.Path.StartsWith(path))))
            throw new ArgumentException("Указанная компания не существует");
        var file = dc.ApiTempFiles.FirstOrDefault(x => x.Id == fileId.Value);
        if (file == null)
            throw new ArgumentException("Указанный документ не существует");
        var name = file.Name;
        // An absent or empty NameFromUser falls back to the uploaded file's name.
        var nameFromUser = documentEdit.NameFromUser == null || string.IsNullOrEmpty((string)documentEdit.NameFromUser) ? name : documentEdit.NameFromUser;
        var now = DateTime.Now;
        var document = new CompanyDocument
        {
            Name = name,
            NameFromUser = nameFromUser,
            CompanyId = companyId.Value!,
            IsActive = typeId.Value != 1 ? (bool?)(documentEdit.IsActive ?? true) : null,
            CompanyDocumentTypeId = typeId.Value,
            DateBegin = dateBegin,
            DateEnd = dateEnd,
            Changed = now,
            Created = now,
            EditorId = identity.Id,
            CreatorId = identity.Id
        };
        // The file bytes move into a new CompanyDocumentFile, and the temp row is removed, in the
        // same SubmitChanges, so both changes are saved together.
        document.CompanyDocumentFile = new CompanyDocumentFile { File = file.Data };
        dc.CompanyDocuments.Add(document);
        dc.ApiTempFiles.Remove(file);
        dc.SubmitChanges();
        // A positive Id means the store assigned a key. The returned view passes through Get, so
        // its scoping and time-zone conversion apply.
        if (document.Id > 0)
        {
            // Read back as a lazy-loading proxy: the new instance has no navigations loaded.
            dc.Entry(document).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
            return Get(dc, principal, document.Id);
        }
        throw new Exception("it wasn't succeeded to create the company document");
    }
    /// <summary>
    /// Returns false only when saving throws. A bad or missing id, a missing role or a document out
    /// of scope throws instead.
    /// </summary>
    [Authorize(Roles = "editusers")]
    public bool Update(AlraNixDataContext dc, IAlraNixPrincipal principal, dynamic documentEdit)
    {
        var caller = principal.Identity as IAlraNixIdentity;

        // The id is parsed from its string form, so numbers and numeric strings are both accepted.
        // A missing or non-numeric value throws.
        int documentId = 0;
        if (
            documentEdit.Id == null || 
            !int.TryParse(documentEdit.Id.ToString(), out documentId)
           )
        {
            throw new Exception("The document ID is not found");
        }

        if (!principal.IsInRole("editusers"))
        {
            throw new Exception("Access denied");
        }
        var showAllUsers = principal.IsInRole("showusersall");
        var path = "";
        if (!showAllUsers)
        {
            var user = dc.Companies.SingleOrDefault(c => c.Id == caller!.CompanyId);
            if (user != null)
                path = user.Path;
        }
        // A document outside the caller's scope is reported the same way as one that does not
        // exist.
        var document = dc.CompanyDocuments.FirstOrDefault(x => x.Id == documentId && (showAllUsers || x.Company.Path.StartsWith(path)));
        if (document == null)
        {
            throw new Exception("The document is not found");
        }
        // A non-numeric CompanyId, or a company outside the caller's scope, is ignored without
        // error.
        if (documentEdit.CompanyId != null)
        {
            int newCompanyId = 0;
            if (int.TryParse(documentEdit.CompanyId.ToString(), out newCompanyId) && dc.Companies.Any(x => x.Id == newCompanyId && (showAllUsers || x.Path.StartsWith(path))))
                document.CompanyId = newCompanyId;
        }
        if(documentEdit.IsActive != null) 
        {
            document.IsActive = documentEdit.IsActive;
        }
        if (documentEdit.NameFromUser != null && !string.IsNullOrEmpty((string)documentEdit.NameFromUser))
        {
            document.NameFromUser = documentEdit.NameFromUser;
        }
        // A TypeId other than 1 or 2 is ignored, and the current type stays as it is.
        int? typeId = ObjectHelpers.DynamicToNullableInt32(documentEdit.TypeId);
        if (typeId != null)
        {
            if(typeId > 0 && typeId <= 2) 
            {
                if(document.CompanyDocumentTypeId != typeId) 
                {
                    document.CompanyDocumentTypeId = ObjectHelpers.DynamicToNullableInt32(documentEdit.TypeId);
                }
            }
        }
        // Dates are only applied when the type after the change above is 2, so the type change
        // must come first. A date that is absent from the payload leaves the stored value
        // unchanged.
        if(document.CompanyDocumentTypeId == 2) 
        {
            if(documentEdit.DateBegin != null) 
            {
                document.DateBegin = ObjectHelpers.DynamicToNullableDateTime(documentEdit.DateBegin, caller.TimeZoneId, TimeZoneInfo.Local.Id);
            }
            if(documentEdit.DateEnd != null) 
            {
                document.DateEnd = ObjectHelpers.DynamicToNullableDateTime(documentEdit.DateEnd, caller.TimeZoneId, TimeZoneInfo.Local.Id);
            }
        }

        // A valid temp file replaces the stored file and Name and deletes the temp row.
        // NameFromUser follows the new file name only when the payload gave none.
        if (documentEdit.FileId != null) {
            int fileId;
            if (int.TryParse(documentEdit.FileId.ToString(), out fileId))
            {
                var file = dc.ApiTempFiles.FirstOrDefault(x => x.Id == fileId);
                if (file != null)
                {
                    if (documentEdit.NameFromUser == null || string.IsNullOrEmpty((string)documentEdit.NameFromUser))
                    {
                        document.NameFromUser = file.Name;
                    }
                    document.CompanyDocumentFile = new CompanyDocumentFile { File = file.Data };
                    document.Name = file.Name;
                    dc.ApiTempFiles.Remove(file);
                }
            }
        }
        try
        {
            // Changed and EditorId are stamped only when the change set holds updates, and before
            // SubmitChanges, so they are saved in the same call. An update that changes nothing
            // leaves them as they were.
            if (dc.GetChangeSet().Updates.Count > 0)
            {
                document.Changed = DateTime.Now;
                document.EditorId = caller.Id;
            }
            dc.SubmitChanges();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
