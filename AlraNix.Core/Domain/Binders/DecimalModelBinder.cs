/*
 * Binds a decimal from the first raw request value, treating both comma and dot as the current
 * culture's decimal separator. Empty or missing input returns early and leaves Result unset, and
 * input that fails to convert marks binding as failed.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace AlraNix.Domain.Binders
{
    public class DecimalModelBinder : IModelBinder
    {
        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            var value = bindingContext.ValueProvider.GetValue(bindingContext.ModelName);
            var isOk = true;
            object result = null;

            try
            {
                if (string.IsNullOrEmpty(value.FirstValue))
                {
                    return Task.CompletedTask;
                }
                var sep = CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator;
                // Both marks are mapped, so with a dot separator "3,5" becomes 3.5. However,
                // "1,234.5" turns into "1.234.5", which throws and ends in Failed.
                result = Convert.ToDecimal(value.FirstValue.Replace(",",sep).Replace(".", sep), CultureInfo.CurrentCulture);
            }
            catch
            {
                isOk = false;
            }
            
            bindingContext.Result = isOk ? ModelBindingResult.Success(result) : ModelBindingResult.Failed();

            return Task.CompletedTask;
        }
    }
}
