namespace AlraNix.Domain.Enums
{
    /// <summary> Тип строки логина пользователя </summary>
    public enum LoginStringType
    {
        /// <summary> логин по умолчанию </summary>
        Login = 0,
        /// <summary> логин в  формате номера телефона </summary>
        Phone = 1,
        /// <summary> логин в формате почты </summary>
        Email = 2
    }
}
