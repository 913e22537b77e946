/*
 * Creates a user, returning an int, and updates one by id.
 */
namespace AlraNix.Domain.Services
{
	public interface IUserService
	{
		int CreateUser(string login, string name, string password, string email, string customerKey);
		void UpdateUser(int id, string name, string password, string email, bool isArchive);
	}
}
