using System;

namespace AlraNix.Domain
{
    /// <summary> Положения политики пароля </summary>
    [Flags]
    public enum PasswordPolicyEnum
    {
        /// <summary> Длина пароля: более 8 символов </summary>
        Length = 1,

        /// <summary> Буквы: содержит строчные и заглавные буквы английского алфавита </summary>
        Letters = 2,

        /// <summary> Заглавные буквы</summary>
        Caps = 4,

        /// <summary> Цифры: содержит один или более числовых символов</summary>
        Digits = 8,

        /// <summary> Содержит один или более специальных символов (!@#$%^&*()_+)</summary>
        Special = 16
    }
}
