/*
 * Tracks which user ids belong to which group and which category, using two maps from an id to a
 * set of user ids. Key -1 holds users with no group or category. The add methods turn a null id
 * into -1 and create the set on first use. When the target id is real, they first drop the user
 * from the -1 set of both maps, so joining any real group or category also clears the no-group
 * entry in either map. RemoveUsers and the lookup methods then prune or read these same sets.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlraNix.Domain.Services
{
    public class UsersMetadata
    {
        private Dictionary<int, HashSet<int>> groupsUsers = new();
        private Dictionary<int, HashSet<int>> categoriesUsers = new();
        /// <summary>
        /// The getters hand out the live dictionaries, so any change a caller makes to them changes
        /// this object's state directly.
        /// </summary>
        public Dictionary<int, HashSet<int>> GroupsUsers => groupsUsers;
        public Dictionary<int, HashSet<int>> CategoriesUsers => categoriesUsers;

        public int[] Users
        {
            // Each user id appears once across both maps, the -1 sets included; for example groups
            // {3:{5}} and categories {-1:{5,7}} give 5 and 7, in no defined order.
            get
            {
                var users = new HashSet<int>();
                users.UnionWith(groupsUsers.SelectMany(kv => kv.Value));
                users.UnionWith(categoriesUsers.SelectMany(kv => kv.Value));
                return users.ToArray();
            }
        }

        public UsersMetadata()
        {
        }

        // Пользователи без группы.
        public UsersMetadata(int[] userIds)
        {
            AddUsersNoGroup(userIds);
        }

        /// <summary>
        /// Only the -1 sets are touched; real group and category sets keep the user, and a missing
        /// or null -1 entry is skipped.
        /// </summary>
        public void removeAllNoGroup(int userId)
        {
            if (categoriesUsers.ContainsKey(-1) && categoriesUsers[-1] != null)
            {
                if (categoriesUsers[-1].Contains(userId))
                {
                    categoriesUsers[-1].Remove(userId);
                }
            }

            if (groupsUsers.ContainsKey(-1) && groupsUsers[-1] != null)
            {
                if (groupsUsers[-1].Contains(userId))
                {
                    groupsUsers[-1].Remove(userId);
                }
            }
        }

        public void AddUserToCategory(int? categoryId, int userId)
        {
            // A null category id is stored under -1, the same key used for users without a
            // category.
            int categoryIdValid = categoryId ?? -1;

            if (!categoriesUsers.ContainsKey(categoryIdValid))
            {
                categoriesUsers[categoryIdValid] = new HashSet<int>();
            }

            // Adding to -1 itself keeps any real memberships, because the cleanup runs only for
            // real ids.
            if (categoryIdValid != -1)
            {
                removeAllNoGroup(userId);
            }

            categoriesUsers[categoryIdValid].Add(userId);
        }

        public void AddUsersToCategory(int? categoryId, int[] userIds)
        {
            // Unlike the single-user method, a null or empty list returns before the key is
            // created, so no empty set is added.
            if (userIds == null || !userIds.Any())
            {
                return;
            }

            int categoryIdValid = categoryId ?? -1;

            if (!categoriesUsers.ContainsKey(categoryIdValid))
            {
                categoriesUsers[categoryIdValid] = new HashSet<int>();
            }

            foreach (var userId in userIds)
            {
                if (categoryIdValid != -1)
                {
                    removeAllNoGroup(userId);
                }

                categoriesUsers[categoryIdValid].Add(userId);
            }
        }

        public void AddUserToGroup(int? groupId, int userId)
        {
            int groupIdValid = groupId ?? -1;

            if (!groupsUsers.ContainsKey(groupIdValid))
            {
                groupsUsers[groupIdValid] = new HashSet<int>();
            }

            if (groupIdValid != -1)
            {
                removeAllNoGroup(userId);
            }

            groupsUsers[groupIdValid].Add(userId);
        }

        public void AddUsersToGroup(int? groupId, int[] userIds)
        {
            if (userIds == null || !userIds.Any())
            {
                return;
            }

            int groupIdValid = groupId ?? -1;

            if (!groupsUsers.ContainsKey(groupIdValid))
            {
                groupsUsers[groupIdValid] = new HashSet<int>();
            }

            foreach (var userId in userIds)
            {
                if (groupIdValid != -1)
                {
                    removeAllNoGroup(userId);
                }

                groupsUsers[groupIdValid].Add(userId);
            }
        }



        /// <summary>
        /// Users are added to group -1 without being removed from real groups. After
        /// AddUserToGroup(3, 5) then AddUsersNoGroup([5]), user 5 is listed under both 3 and -1.
        /// </summary>
        public void AddUsersNoGroup(int[] userIds)
        {
            if (userIds == null || !userIds.Any())
            {
                return;
            }

            int groupId = -1;

            if (!groupsUsers.ContainsKey(groupId))
            {
                groupsUsers[groupId] = new HashSet<int>();
            }

            foreach (var userId in userIds)
            {
                groupsUsers[groupId].Add(userId);
            }
        }

        /// <summary>
        /// Keys stay in place even when their set becomes empty, so the lookups still enumerate
        /// them. The same instance is returned so calls can be chained.
        /// </summary>
        public UsersMetadata RemoveUsers(int[] userIds)
        {
            if (userIds == null || !userIds.Any())
            {
                return this;
            }

            foreach (var group in groupsUsers)
            {
                foreach (var userId in userIds)
                {
                    if (group.Value.Contains(userId))
                    {
                        group.Value.Remove(userId);
                    }
                }
            }

            foreach (var category in categoriesUsers)
            {
                foreach (var userId in userIds)
                {
                    if (category.Value.Contains(userId))
                    {
                        category.Value.Remove(userId);
                    }
                }
            }

            return this;
        }

        public int[] GroupsIdsByUserId(int userId)
        {
            // The result can include -1 for a user still in the no-group set; the order follows
            // dictionary enumeration.
            return groupsUsers.Where(kv => kv.Value.Contains(userId)).Select(kv => kv.Key).ToArray();
        }

        public int[] CategoryIdsByUserId(int userId)
        {
            return categoriesUsers.Where(kv => kv.Value.Contains(userId)).Select(kv => kv.Key).ToArray();
        }
    }
}
