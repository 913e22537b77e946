namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Интерфейс для сущностей, у которых есть свойство Service
    /// </summary>
    public interface IEntityWithService
    {
        /// <summary>
        /// Сервис
        /// </summary>
        Service Service { get; set; }
    }
}
