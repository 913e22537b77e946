using System;

namespace AlraNix.Domain.Enums
{
    /// <summary>Типы настраиваемых настроек</summary>
    public enum SettingsType
    {
        String = 1,           //- строковый параметр
        Number = 2,           //- числовой
        Bool = 3,             //- логический - чек бокс
        ListCheckBox = 4,     //- список чек боксов
        ListOfValues = 5,     //- список строковый
        /// <summary>
        /// Custom is 100, apart from the plain types, and is rendered by its own handler.
        /// </summary>
        Custom = 100          //- особый
    }
}
