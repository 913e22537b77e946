using System;

namespace AlraNix.Common.Helpers
{
	public static class SqlExceptionHelper
	{
		/// <summary>
		/// A database error (SqlException, DbUpdateException) as an exception whose message is the
		/// database's own, not the wrapper's "see the inner exception".
		/// </summary>
		public static Exception WrapException(this Exception ex)
		{
			return new Exception(ex.GetBaseException().Message, ex);
		}
	}
}
