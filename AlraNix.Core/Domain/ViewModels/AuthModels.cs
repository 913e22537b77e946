/*
 * Holds the password-restore form and a validation attribute that checks a typed captcha answer
 * against the one kept in the session.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using AlraNix.Helpers;

namespace AlraNix.Domain.ViewModels
{
    public class RestorePasswordView
    {
        public enum TypeEnum
        {
            SMS,
            EMAIL
        }

        [Required(ErrorMessage = "Необходимо заполнить это поле")]
        public string Login { get; set; }

        [Required(ErrorMessage = "Необходимо заполнить это поле")]
        public string CaptchaText { get; set; }

        public string Key { get; set; }

        /// <summary>
        /// Defaults to EMAIL when the form sends no type.
        /// </summary>
        public TypeEnum Type { get; set; } = TypeEnum.EMAIL;
    }

    public class CaptchaValidationAttribute : ValidationAttribute
    {
        public override bool IsValid(object value)
        {
            // A missing answer fails without reading or changing the session.
            if (value == null)
                return false;
            string key = "CaptchaValidationText_{0}";
            // The captchaKey query values become the format arguments, so {0} takes the first one
            // and each key has its own session slot.
            string keyResult = String.Format(key, (string[])AppServicesHelper.HttpContext_Current.Request.Query["captchaKey"]);
            var captcha = AppServicesHelper.HttpContext_Current.Session.GetString(keyResult);
            // The stored answer is overwritten with a random number before the comparison, so it
            // can match at most one check and a retry needs a new captcha.
            AppServicesHelper.HttpContext_Current.Session.SetString(keyResult, RandomNumberGenerator.GetInt32(int.MaxValue).ToString());
            return value.ToString() == captcha;
        }
    }
}
