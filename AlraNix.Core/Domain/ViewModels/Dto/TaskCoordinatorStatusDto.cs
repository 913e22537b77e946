/*
 * Carries one coordinator's status for a task. Json.NET skips Id, User and Status, so the
 * serialized form has UserName, Position, HashId and the raw CoordinatorStatus number. Setting
 * User fills the flat fields.
 */
using AlraNix.Common.Helpers;
using Newtonsoft.Json;
using System.Globalization;

namespace AlraNix.Domain.ViewModels.Dto
{
    public class TaskCoordinatorStatusDto
    {
        [JsonIgnore]
        public int Id { get; set; }

        public string UserName { get; set; }

        public string Position { get; set; }

        public string HashId
            => FormatHelper.EncodeRsa(Id.ToString(CultureInfo.InvariantCulture));

        public int CoordinatorStatus { get; set; }

        /// <summary>
        /// The coordinator; setting it fills Id, UserName and Position.
        /// </summary>
        [JsonIgnore]
        public UserView User
        {
            get => _user;
            set
            {
                _user = value;
                // A null user resets Id to 0 and clears UserName and Position.
                Id = value?.Id ?? 0;
                UserName = value?.Name;
                Position = value?.Position;
            }
        }

        private UserView _user;

        [JsonIgnore]
        public TaskCoordinatorStatus Status
        {
            // The cast does no range check, so a number with no matching enum member still comes
            // back as an enum value.
            get => (TaskCoordinatorStatus)CoordinatorStatus;
            set => CoordinatorStatus = (int)value;
        }
    }
}
