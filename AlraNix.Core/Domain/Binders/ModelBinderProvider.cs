/*
 * Picks a binder by exact model type: DateTime and decimal with their nullable forms, the two
 * AlraNix security interfaces, and TaskSubmitModel. Any other type gets null so that other
 * registered providers can supply one. The first four are wrapped in BinderTypeModelBinder, which
 * instantiates the named binder type when binding runs. TaskSubmitModel gets a TaskModelBinder
 * built from per-property binders.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Binders;
using AlraNix.Domain.Binders;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;

namespace AlraNix.Domain.Binders
{
    public class ModelBinderProvider : IModelBinderProvider
    {
        public IModelBinder GetBinder(ModelBinderProviderContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (context.Metadata.ModelType == typeof(DateTime) || context.Metadata.ModelType == typeof(DateTime?))
            {
                return new BinderTypeModelBinder(typeof(DateTimeModelBinder));
            }

            if (context.Metadata.ModelType == typeof(decimal) || context.Metadata.ModelType == typeof(decimal?))
            {
                return new BinderTypeModelBinder(typeof(DecimalModelBinder));
            }
            
            if (context.Metadata.ModelType == typeof(IAlraNixIdentity))
            {
                return new BinderTypeModelBinder(typeof(AlraNixIdentityModelBinder));
            }
            
            if (context.Metadata.ModelType == typeof(IAlraNixPrincipal))
            {
                return new BinderTypeModelBinder(typeof(AlraNixPrincipalModelBinder));
            }

            // Property binders are created up front through context.CreateBinder and keyed by each
            // property's metadata, so the returned binder holds one binder per model property.
            // Dictionary.Add throws if a metadata key repeats.
            if (context.Metadata.ModelType == typeof(TaskSubmitModel))
            {
                var propertyBinders = new Dictionary<ModelMetadata, IModelBinder>();
                for (var i = 0; i < context.Metadata.Properties.Count; i++)
                {
                    var property = context.Metadata.Properties[i];
                    propertyBinders.Add(property, context.CreateBinder(property));
                }

                return new TaskModelBinder(propertyBinders);
            }

            return null;
        }
    }
}
