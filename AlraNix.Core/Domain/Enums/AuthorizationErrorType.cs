namespace AlraNix.Domain.Enums
{
    //Перечень ключей ошибок
    public enum AuthorizationErrorType
    {
        //зайти под зарегистрированным и активным логином
        LOGIN_FAILED = 0,
        /// <summary>
        /// Keys for login errors; values are stored and must not change.
        /// </summary>
        WINDOWS_AUTHENTICATION_FAILED = 1,
        COMPANY_OF_USER_IS_ARCHIVE = 2,
        LOGIN_NOT_UNIQUE = 3,
        LOGIN_PASSWORD_NOT_UNIQUE = 4,
        USER_IS_ARCHIVE = 5,
        USER_TOO_MANY_SESSIONS = 6,
        USER_MAIL_NOT_FOUND = 7
    }
}
