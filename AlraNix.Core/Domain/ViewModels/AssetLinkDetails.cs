/*
 * Display record for a link between an asset and a second object, with type names, icon,
 * description and creation and edit audit fields.
 */
using System;

namespace AlraNix.Domain.ViewModels
{
    public class AssetLinkDetails
    {
        public int Id { get; set; }

        public string AssetType { get; set; }

        public string Asset { get; set; }

        public int AssetId { get; set; }

        public int LinkTypeId { get; set; }

        public string LinkIcon { get; set; }

        public string SecondType { get; set; }

        public string SecondObject { get; set; }

        /// <summary>
        /// Read-only alias with no setter; it returns SecondObject unchanged, so both always show
        /// the same text.
        /// </summary>
        public string SecondObjectFullName
        {
            get
            {
                return SecondObject;
            }
        }

        public int SecondObjectId { get; set; }

        public Models.SecondObjectType SecondObjectType { get; set; }

        public string LinkTypeName { get; set; }

        public string LinkDescription { get; set; }

        public int LinkType { get; set; }

        public string Creator { get; set; }

        /// <summary>
        /// A plain DateTime, so it reads DateTime.MinValue if never set, while Changed can be null.
        /// </summary>
        public DateTime Created { get; set; }

        public string Editor { get; set; }

        public DateTime? Changed { get; set; }
    }
}
