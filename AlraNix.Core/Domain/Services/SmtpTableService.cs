/*
 * Backs the SMTP settings grid and edit form. FormatRowMethod is handed to the base table pipeline
 * so that each on-screen row calls a page script when clicked. Before a record is saved,
 * BeforeEntityInitialized moves the default flag between rows. BeforeSubmit then clears the fields
 * that the chosen SMTP type does not use and, for OAuth providers, copies in a token taken from
 * the memory cache. VerifySmtpServer reuses that same BeforeSubmit normalization on a detached
 * copy of the record and sends a test message through ElvetixSmtpClient.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Mail;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Dto;
using AlraNix.Helpers;
using AlraNix.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;

namespace AlraNix.Domain.Services
{
    public class SmtpTableService : TableService<Smtp, SmtpViewModel, SmtpSubmitModel, ISmtp>
    {
        private ITableStateService _tableStateService;
        private readonly IExcelService _excelService;
        /// <summary>
        /// Builds the provider authorize URLs for the form and writes cached OAuth tokens onto the
        /// entity.
        /// </summary>
        private OAuthAuthorizationService _oauthService;

        public SmtpTableService(AlraNixDataContext dc, ITableStateService tableStateService, IExcelService excelService, OAuthAuthorizationService oauthService, IMapper mapper) :
            base(dc, tableStateService, mapper)
        {
            // The base Table method passes this delegate to TableDataService.GetDataTable, so
            // every grid row goes through FormatRowMethod.
            FormatRow = FormatRowMethod;
            _tableStateService=tableStateService;
            _excelService=excelService;
            _oauthService=oauthService;
        }

        /// <summary>
        /// Takes the default row formatting first. Only for on-screen grids does it add an onclick
        /// handler: addSelectedSmtps when the action is "select", and addSmtp otherwise. The {0}
        /// placeholder is filled in by AddLinksToCell. Excel exports keep plain cells.
        /// </summary>
        public NameValueCollection FormatRowMethod(object entity, TableState tableState, bool excel)
        {
            var dataRow = TableDataService.FormatRow(entity, tableState, excel);
            if(!excel)//не для Excell - кликабельна вся строка
            {
                if(tableState.ActionName=="select")
                {
                    TableRowFormatHelper.AddLinksToCell(dataRow, tableState, property: "onclick=\"return addSelectedSmtps({0})\"");
                }
                else
                {
                    TableRowFormatHelper.AddLinksToCell(dataRow, tableState, property: "onclick=\"return addSmtp({0})\"");
                }
            }
            return dataRow;
        }
        /// <summary>
        /// For each of the four OAuth providers, reads ClientId and RedirectUri from
        /// AppSettings:SmtpOAuth:&lt;provider&gt; and stores that provider's authorize URL on the
        /// view model. The base preparation runs last.
        /// </summary>
        protected override void PrepareView(SmtpViewModel viewModel, Smtp model, IAlraNixIdentity identity)
        {
            var redirectyUriY = ConfigurationHelper.Configuration.GetSection("AppSettings:SmtpOAuth:Yandex")["RedirectUri"];
            var clientIdY = ConfigurationHelper.Configuration.GetSection("AppSettings:SmtpOAuth:Yandex")["ClientId"];
            var redirectyUriG = ConfigurationHelper.Configuration.GetSection("AppSettings:SmtpOAuth:Google")["RedirectUri"];
            var clientIdG = ConfigurationHelper.Configuration.GetSection("AppSettings:SmtpOAuth:Google")["ClientId"];
            var redirectyUriMr = ConfigurationHelper.Configuration.GetSection("AppSettings:SmtpOAuth:MailRu")["RedirectUri"];
            var clientIdMr = ConfigurationHelper.Configuration.GetSection("AppSettings:SmtpOAuth:MailRu")["ClientId"];
            var redirectyUriMs = ConfigurationHelper.Configuration.GetSection("AppSettings:SmtpOAuth:Microsoft365")["RedirectUri"];
            var clientIdMs = ConfigurationHelper.Configuration.GetSection("AppSettings:SmtpOAuth:Microsoft365")["ClientId"];
            // Joins the current request's scheme, "://", host, path base and a trailing slash, so
            // a site hosted under a sub-path still produces correct callback addresses.
            var hostUri = $"{AppServicesHelper.HttpContext_Current.Request.Scheme}://{AppServicesHelper.HttpContext_Current.Request.Host}{AppServicesHelper.HttpContext_Current.Request.PathBase}/";
            viewModel.OauthYandexUri=_oauthService.GetSmtpAuthorizeUrl(SmtpTypeEnum.Yandex, clientIdY, redirectyUriY, hostUri);
            viewModel.OauthGoogleUri=_oauthService.GetSmtpAuthorizeUrl(SmtpTypeEnum.Google, clientIdG, redirectyUriG, hostUri);
            viewModel.OauthMailRuUri=_oauthService.GetSmtpAuthorizeUrl(SmtpTypeEnum.MailRu, clientIdMr, redirectyUriMr, hostUri);
            viewModel.OauthMicrosoft365Uri=_oauthService.GetSmtpAuthorizeUrl(SmtpTypeEnum.Microsoft365, clientIdMs, redirectyUriMs, hostUri);
            base.PrepareView(viewModel, model, identity);
        }
        /// <summary>
        /// Moves the default flag between rows. Setting the flag clears it on the first other row
        /// that has it. Clearing it on a stored default row passes it to another row, so the table
        /// is not left without a default.
        /// </summary>
        protected override void BeforeEntityInitialized(Smtp entity, SmtpSubmitModel submitModel, IAlraNixIdentity identity)
        {
            if(submitModel.IsDefault)
            {
                // Only the first other default found is cleared, so this keeps a single default
                // only if there was at most one before.
                var otherDefault = _dc.Smtps.FirstOrDefault(s => s.Id!=entity.Id&&s.IsDefault);
                if(otherDefault!=null)
                {
                    otherDefault.IsDefault=false;
                }
            }
            // A nonzero Id means the row already exists. entity.IsDefault is the stored flag and
            // submitModel.IsDefault is the requested one.
            if(entity.Id!=0&&entity.IsDefault&&!submitModel.IsDefault)
            {//если скидываем признак по умолчанию и есть другие smtp установить первый по умолчанию
                // No ordering is applied, so the row that becomes default is whichever one the
                // database returns first.
                var anotherDefault = _dc.Smtps.FirstOrDefault(s => s.Id!=entity.Id&&!s.IsArchive);//(архивные не трогаем)
                if(anotherDefault!=null)
                {
                    anotherDefault.IsDefault=true;
                }
                else
                {
                    // No other row can take the flag, so the request to clear it is overridden and
                    // this row stays default.
                    submitModel.IsDefault=true;
                }
            }
        }

        /// <summary>
        /// Runs the base step first, then makes the sender name safe for mail headers, then resets
        /// fields by SMTP type.
        /// </summary>
        protected override void BeforeSubmit(Smtp model, SmtpSubmitModel submitModel, IAlraNixIdentity identity)
        {
            base.BeforeSubmit(model, submitModel, identity);
            model.EmailFromName=ElvetixSmtpClient.ToSafeEmailName(model.EmailFromName);

            switch((SmtpTypeEnum)submitModel.SmtpTypeId)
            {
                // A local relay always uses localhost and keeps no credentials or tokens.
                case SmtpTypeEnum.Local:
                    model.Server="localhost";
                    model.ClientId=null;
                    model.Password=null;
                    model.Account=null;
                    model.TenantId=null;
                    model.AccessToken=null;
                    model.ExpiresToken=null;
                    model.RefreshToken=null;
                    break;
                // Graph sending keeps ClientId, TenantId and Account and drops the stored tokens.
                // A blank password keeps the stored secret.
                case SmtpTypeEnum.MSGraph:
                    model.Server="";
                    model.AccessToken=null;
                    model.ExpiresToken=null;
                    model.RefreshToken=null;
                    model.Password=!string.IsNullOrWhiteSpace(submitModel.Password)?submitModel.Password:model.Password;
                    break;
                // The password is replaced only when it is non-blank and matches Password2. A
                // blank entry keeps the existing password.
                case SmtpTypeEnum.Custom:
                    model.ClientId=null;
                    model.TenantId=null;
                    model.AccessToken=null;
                    model.ExpiresToken=null;
                    model.RefreshToken=null;
                    if(!string.IsNullOrWhiteSpace(submitModel.Password))
                    {
                        if(submitModel.Password!=submitModel.Password2)
                        {
                            throw new Exception("Проверочный пароль не совпадает с паролем!");
                        }
                        model.Password=submitModel.Password;
                    }
                    break;
                // The OAuth flow leaves a token in the memory cache under the key
                // submitModel.OAuthToken. If that key is blank or no longer cached, the stored
                // token fields are left as they are.
                case SmtpTypeEnum.Google:
                case SmtpTypeEnum.Yandex:
                case SmtpTypeEnum.MailRu:
                case SmtpTypeEnum.Microsoft365:
                    // Maps the type to its configuration section name. Among these four cases,
                    // anything that is not Yandex, Google or MailRu falls through to Microsoft365.
                    string smtpName = submitModel.SmtpTypeId==(int)SmtpTypeEnum.Yandex?"Yandex":submitModel.SmtpTypeId==(int)SmtpTypeEnum.Google?"Google":submitModel.SmtpTypeId==(int)SmtpTypeEnum.MailRu?"MailRu":"Microsoft365";
                    var smtpClientId = ConfigurationHelper.Configuration.GetSection($"AppSettings:SmtpOAuth:{smtpName}")["ClientId"];
                    var smtpClientSecret = ConfigurationHelper.Configuration.GetSection($"AppSettings:SmtpOAuth:{smtpName}")["ClientSecret"];
                    var memoryCache = AppServicesHelper.Services.GetService<IMemoryCache>();
                    OAuthTokenDto token;
                    if(!string.IsNullOrWhiteSpace(submitModel.OAuthToken)&&memoryCache.TryGetValue(submitModel.OAuthToken, out token))
                    {
                        _oauthService.UpdateSmtp(model, token, smtpClientId, smtpClientSecret);
                    }
                    break;
                // Rejects a type id outside the enum cases above, including 0.
                default:
                    throw new InvalidOperationException("Выберите тип");
            }
        }

        /// <summary>
        /// Sends a test message using the settings as submitted, without saving them. It returns
        /// true once sending finishes; a failure surfaces as an exception from the client.
        /// </summary>
        public async Task<bool> VerifySmtpServer(SmtpSubmitModel submitModel)
        {
            Smtp smtp;
            if(submitModel.Id>0)
            {
                // AsNoTracking keeps the changes made below from being written by a later
                // SubmitChanges on this context.
                smtp = await _dc.Smtps.AsNoTracking().FirstOrDefaultAsync(s => s.Id==submitModel.Id);
            }
            else
            {
                smtp=new Smtp();
            }
            // Mapping through ISmtp copies only the members that the interface declares onto the
            // loaded row.
            _mapper.Map(submitModel, smtp, typeof(ISmtp), typeof(ISmtp));
            // A null identity is passed because there is no saving user here; base.BeforeSubmit
            // receives it as null.
            BeforeSubmit(smtp, submitModel, null);

            using(var mailClient = new ElvetixSmtpClient(""))
            {
                await mailClient.Init(_dc, smtp);

                // Subject and Body both use the "Smtp.Subject" resource. The sender is formatted
                // as "Name <address>".
                var notification = new Notification()
                {
                    SmtpId=smtp.Id,
                    Subject=ResourceHelper.GeneralResource("Smtp.Subject"),
                    Body=ResourceHelper.GeneralResource("Smtp.Subject"),
                    EmailFrom=ElvetixSmtpClient.ToSafeEmailName(smtp.EmailFromName)+" <"+smtp.EmailFrom+">",
                    Recipient=submitModel.EmailTo
                };
                await mailClient.SendAsync(notification);
            }
            return true;
        }
    }
}
