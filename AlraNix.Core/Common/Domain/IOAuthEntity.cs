/*
 * Declares a settable client id, password, access and refresh tokens, and a nullable token expiry.
 */
using System;

namespace AlraNix.Common.Domain
{
	public interface IOAuthEntity
	{
		string? ClientId { get; set; }
		string? Password { get; set; }
		string? AccessToken { get; set; }
		string? RefreshToken { get; set; }
		DateTime? ExpiresToken { get; set; }
	}
}
