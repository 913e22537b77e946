using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Linq;
using AlraNix.Domain.Models.Base;
using AlraNix.Helpers;
using Npgsql.Internal;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace AlraNix.Domain.Models
{
    [Table("Status")]
    public class Status : EntityBase, INamedEntity
    {
        /// <summary>
        /// Collections start empty so related items can be added to a new status without null
        /// checks.
        /// </summary>
        public Status()
        {
            Tasks = new HashSet<Task>();
            NotificationRuleTemplates = new HashSet<NotificationRuleTemplate>();
            ServiceStatusRules = new HashSet<ServiceStatusRule>();
            WorkflowStatusMatrixes = new HashSet<WorkflowStatusMatrix>();
            WorkflowStatusMatrixes1 = new HashSet<WorkflowStatusMatrix>();
            WorkflowStatus = new HashSet<WorkflowStatus>();
            IMAccountRules = new HashSet<IMAccountRule>();
            TaskLifetimes = new HashSet<TaskLifetime>();
        }

        #region Properties

        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Статус закрыт
        /// </summary>
        public bool IsFinal { get; set; }

      
        /// <summary>
        /// Показывать на странице мониторинга
        /// </summary>
        public bool ShowOnDashboard { get; set; }

        /// <summary>
        /// Путь к картинке 16
        /// </summary>
        public string Image16 { get; set; }

        /// <summary>
        /// Путь к картинке 24
        /// </summary>
        public string Image24 { get; set; }

        /// <summary>
        /// Порядок сортировки
        /// </summary>
        public int? SortOrder { get; set; }

        /// <summary>
        /// Фиксированный статус
        /// </summary>
        public bool IsFixed { get; set; }

        /// <summary>
        /// Согласование
        /// </summary>
        public bool IsConcurrence { get; set; }

        /// <summary>
        /// Статус доступен для внешних пользователей
        /// </summary>
        public bool IsExternal { get; set; }

        /// <summary>
        /// Это начальный статус
        /// </summary>
        public bool IsInitial { get; set; }

        /// <summary>
        /// Приостановить учет SLA
        /// </summary>
        public bool IsDeadlineAccountingPaused { get; set; }

        /// <summary>
        /// Требовать комментарий при переходе из этого статуса
        /// </summary>
        public bool IsCommentRequired { get; set; }

        /// <summary>
        /// *Текстовое описание
        /// </summary>
        [NotMapped]
        public XElement DescriptionXml
        {
            // Converted from the stored column on every read, so changes to the returned element
            // are not kept unless assigned back.
            get => DescriptionXmlMapped.ToXml();
            // Assigning null clears the stored column.
            set => DescriptionXmlMapped = value?.ToString();
        }

        /// <summary>
        /// Filled by OnLoaded; setting it does not change DescriptionXmlMapped.
        /// </summary>
        [NotMapped]
        public string Description { get; set; }

        [Column("DescriptionXml", TypeName = "xml")]
        public string DescriptionXmlMapped { get; set; }

        /// <summary>
        /// *Название
        /// </summary>
        [NotMapped]
        public XElement NameXml
        {
            get => NameXmlMapped.ToXml();
            set => NameXmlMapped = value?.ToString();
        }

        /// <summary>
        /// Filled by OnLoaded; setting it does not change NameXmlMapped.
        /// </summary>
        [NotMapped]
        public string Name { get; set; }

        [Column("NameXml", TypeName = "xml")]
        public string NameXmlMapped { get; set; }

        /// <summary>
        /// Picks the text for the current language from the xml columns. Name and Description keep
        /// that language until this runs again.
        /// </summary>
        public override void OnLoaded()
        {
            Description = DescriptionXml.GetCurrentLanguageText();
            Name = NameXml.GetCurrentLanguageText();

        }

        /// <summary>
        /// *Дата изменения
        /// </summary>
        public DateTime? Changed { get; set; }

        /// <summary>
        /// *Кем отредактирован
        /// </summary>
        public int? EditorId { get; set; }

        /// <summary>
        /// Цвет статуса в формате #RRGGBB
        /// </summary>
        public string Color { get; set; }

        #endregion

        #region ReferenceProperties

        /// <summary>
        /// <br /><b>ICollection</b> - список ссылок на сущность типа 
        /// <see cref="Task"/>
        /// </summary>
        [InverseProperty("Status")]
        public virtual ICollection<Task> Tasks { get; set; }

        /// <summary>
        /// <br /><b>ICollection</b> - список ссылок на сущность типа 
        /// <see cref="NotificationRuleTemplate"/>
        /// </summary>
        [InverseProperty("Status")]
        public virtual ICollection<NotificationRuleTemplate> NotificationRuleTemplates { get; set; }

        /// <summary>
        /// <br /><b>ICollection</b> - список ссылок на сущность типа 
        /// <see cref="ServiceStatusRule"/>
        /// </summary>
        [InverseProperty("Status")]
        public virtual ICollection<ServiceStatusRule> ServiceStatusRules { get; set; }

        /// <summary>
        /// <br /><b>ICollection</b> - список ссылок на сущность типа 
        /// <see cref="WorkflowStatusMatrix"/>
        /// </summary>
        [InverseProperty("FromStatus")]
        public virtual ICollection<WorkflowStatusMatrix> WorkflowStatusMatrixes { get; set; }

        /// <summary>
        /// <br /><b>ICollection</b> - список ссылок на сущность типа 
        /// <see cref="WorkflowStatusMatrix"/>
        /// </summary>
        [InverseProperty("ToStatus")]
        public virtual ICollection<WorkflowStatusMatrix> WorkflowStatusMatrixes1 { get; set; }

        /// <summary>
        /// <br /><b>ICollection</b> - список ссылок на сущность типа 
        /// <see cref="WorkflowStatus"/>
        /// </summary>
        [InverseProperty("Status")]
        public virtual ICollection<WorkflowStatus> WorkflowStatus { get; set; }

        /// <summary>
        /// <br /><b>ICollection</b> - список ссылок на сущность типа 
        /// <see cref="IMAccountRule"/>
        /// </summary>
        [InverseProperty("Status")]
        public virtual ICollection<IMAccountRule> IMAccountRules { get; set; }

        /// <summary>
        /// <br /><b>ICollection</b> - список ссылок на сущность типа 
        /// <see cref="TaskLifetime"/>
        /// </summary>
        [InverseProperty("Status")]
        public virtual ICollection<TaskLifetime> TaskLifetimes { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Same as the two-argument overload with no end status.
        /// </summary>
        public bool IsSatisfiesConditions(int condition)
        {
            return IsSatisfiesConditions(condition, null);
        }

        /// <summary>
        ///     Возвращает true, если статус удовлетворяет условию: 
        ///     0 - Статус в работе
        ///     1 - Статус в работе и отсчет времени не приостановлен
        ///     2 - Приостановить отсчет времени
        /// </summary>
        public bool IsSatisfiesConditions(int condition, Status end)
        {
            // Codes 0 to 2 follow the summary above; any other value returns true. Codes 1 and 2
            // split code 0 on the paused flag.
            switch (condition)
            {
                case 0:
                    return (!IsFinal && !IsFixed);
                case 2:
                    return (IsDeadlineAccountingPaused && !IsFinal && !IsFixed);
                case 1:
                    return (!IsFinal && !IsDeadlineAccountingPaused && !IsFixed);

                default:
                    return true;
            }
        }

        /// <summary>
        /// Fills Color only when blank. Returns true whenever it assigned a value, including the
        /// grey fallback, so the caller knows the entity changed.
        /// </summary>
        public bool InitColor()
        {
            bool changed = false;
            if (string.IsNullOrWhiteSpace(Color))
            {
                changed = true;
                // Any failure to load or read the icon falls back to grey instead of throwing.
                try
                {
                    SixLabors.ImageSharp.Color averageColor = GetAverageColor();
                    // ToHex gives RRGGBBAA; the first six characters drop alpha, for example
                    // "828282FF" becomes "#828282".
                    Color = $"#{averageColor.ToHex()[..6]}";
                    
                }
                catch
                {
                    // Same grey as the missing-file colour, 130 = 0x82 per channel.
                    Color = "#828282";
                }
            }
            return changed;
        }

        private SixLabors.ImageSharp.Color GetAverageColor()
        {
            // If Image16 is null the path names the folder itself, File.Exists returns false, and
            // the grey is used.
            var serverPhysicalPath = Path.Combine(AppServicesHelper.HostingEnvironment.ContentRootPath,
                "wwwroot/img/statuses/" + Image16);
            SixLabors.ImageSharp.Color color;
            if (File.Exists(serverPhysicalPath))
            {
                using (var image = Image.Load<Rgba32>(serverPhysicalPath))
                {
                    // Clamped to the image size so Crop stays in bounds for icons smaller than 16
                    // pixels.
                    var rect = new Rectangle(0, 0, image.Width < 16 ? image.Width : 16, image.Height < 16 ? image.Height : 16);
                    // Shrinking the cropped area to one pixel blends its colours, giving one
                    // representative colour for the icon.
                    image.Mutate(img =>
                    {
                        img.Crop(rect)
                            .Resize(1, 1);
                    });
                    // Mutate changed the image in place, so this is the single remaining pixel.
                    color = image[0, 0];
                }
            }
            else
                return new SixLabors.ImageSharp.Color(new Rgba32((byte)130, (byte)130, (byte)130, (byte)255));

            return color;
        }

        #endregion

    }
}
