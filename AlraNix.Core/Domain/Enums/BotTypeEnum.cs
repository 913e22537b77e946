namespace AlraNix.Domain.Enums
{
    /// <summary>
    /// Telegram is 0, the default.
    /// </summary>
    public enum BotTypeEnum
    {
        /// <summary> Telegram </summary>
        Telegram = 0,

        ///<summary>WhatsApp</summary>
        Whatsapp = 1,
    }
}
