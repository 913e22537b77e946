/*
 * Reduced task record with only the id, service, status and type ids, built from a TaskViewModel
 * by explicit cast.
 */
namespace AlraNix.Domain.ViewModels
{
    public class SimplyfiedTaskViewModel
    {
        public int Id { get; set; }

        public int ServiceId { get; set; }

        public int StatusId { get; set; }

        public int TypeId { get; set; }

        /// <summary>
        /// Requires (SimplyfiedTaskViewModel)x syntax; a null source throws NullReferenceException.
        /// </summary>
        public static explicit operator SimplyfiedTaskViewModel(TaskViewModel source)
        {
            return new SimplyfiedTaskViewModel
            {
                Id = source.Id,
                ServiceId = source.ServiceId,
                StatusId = source.StatusId,
                TypeId = source.TypeId
            };
        }
    }
}
