/*
 * Binds posted task forms onto an ITaskSubmitModel in three ordered steps. First, ordinary form
 * keys go to matching properties through per-property binders. Next, "fieldN" values and uploaded
 * files are collected into TaskTypeFieldValues keyed by N. Last, new tasks get the client IP. Any
 * other model is returned unchanged as a successful result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlraNix.Domain.ViewModels;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace AlraNix.Domain.Binders {
	internal class TaskModelBinder : IModelBinder {
		/// <summary>
		/// Looked up by property metadata; a matched property with no entry makes the indexer
		/// throw.
		/// </summary>
		private Dictionary<ModelMetadata,IModelBinder> propertyBinders;

		public TaskModelBinder(Dictionary<ModelMetadata,IModelBinder> propertyBinders)
		{
			this.propertyBinders = propertyBinders;
		}

		private async Task BindTaskDefault(ITaskSubmitModel model, ModelBindingContext bindingContext)
		{
			var request = bindingContext.HttpContext.Request;
			// Keys starting with "field" are left to BindTaskTypeFieldValues.
			var keys = request.Form.Keys.Where(x => !x.StartsWith("field")).ToArray();
			var modelMetadata = bindingContext.ModelMetadata.Properties;
			var bindedPropertyNames = new HashSet<string>();
			foreach (var key in keys)
			{
				// Reduces a key to its root property name: "Tags[0]" and "Owner.Name" give "Tags"
				// and "Owner".
				string keyName = key.Split("[")[0].Split(".")[0];

				// Each property is bound once, case-insensitively, even when many keys such as
				// Tags[0] and Tags[1] share its name; the nested binder reads them all through
				// modelName. The name is recorded even when binding sets nothing.
				if (!bindedPropertyNames.Contains(keyName.ToLower()))
				{
					var value = bindingContext.ValueProvider.GetValue(key);
					var property = modelMetadata.FirstOrDefault(x => x.Name.ToLower() == keyName.ToLower());
					if (value != ValueProviderResult.None && property != null)
					{
						var fieldName = property.BinderModelName ?? property.PropertyName;
						var modelName = ModelNames.CreatePropertyModelName(bindingContext.ModelName, fieldName);
						object fieldModel = null;
						var propertyBinder = propertyBinders[property];
						if (property.PropertyGetter != null && property.IsComplexType && !property.ModelType.IsArray)
						{
							fieldModel = property.PropertyGetter(bindingContext.Model);
						}
						ModelBindingResult modelBindingResult;
						// Result is read inside the scope because disposing it restores the outer
						// context's Result.
						using (ModelBindingContext.NestedScope nestedScope = bindingContext.EnterNestedScope(property, fieldName, modelName, fieldModel))
						{
							await propertyBinder.BindModelAsync(bindingContext);
							modelBindingResult = bindingContext.Result;
						}
						if (modelBindingResult.IsModelSet)
							property.PropertySetter(bindingContext.Model, modelBindingResult.Model);
						bindedPropertyNames.Add(keyName.ToLower());
					}
				}
			}
		}

		private void BindTaskTypeFieldValues(ITaskSubmitModel model, ModelBindingContext bindingContext)
		{
			var request = bindingContext.HttpContext.Request;
			var fieldValues = new Dictionary<int, string>();
			string[] keys = request.Form.Keys.Where(x => x.StartsWith("field")).ToArray();
			foreach (string key in keys)
			{
				string fieldNumber = key.Replace("field", "");
				int fieldId = 0;
				if (int.TryParse(fieldNumber, out fieldId))
				{
					// StringValues converts to string by joining several values with commas.
					fieldValues.Add(fieldId, request.Form[key]);
				}
			}

			string[] fileNames = (from s in request.Form.Files.Where(x => x.Name.StartsWith("field")).Select(s => s.Name).Distinct()
				select s).ToArray();
			foreach (string fileName in fileNames)
			{
				string fileFieldNumber = fileName.Replace("field", "");
				int fileFieldId = 0;
				if (int.TryParse(fileFieldNumber, out fileFieldId))
				{
					// Existing text for the same id gets the file names appended, for example "a"
					// becomes "a,x.pdf,y.pdf".
					if (fieldValues.ContainsKey(fileFieldId))
					{
						for (int j = 0; j < request.Form.Files.Count; j++)
						{
							if (request.Form.Files[j].Name == fileName)
							{
								fieldValues[fileFieldId] += $",{request.Form.Files[j].FileName}";
							}
						}

						continue;
					}

					string filesNames = string.Empty;
					for (int i = 0; i < request.Form.Files.Count; i++)
					{
						if (request.Form.Files[i].Name == fileName)
						{
							filesNames += $",{request.Form.Files[i].FileName}";
						}
					}

					// Drops the leading comma; at least one file carries this name, so the string
					// is never empty.
					filesNames = filesNames.Remove(0, 1);
					fieldValues.Add(fileFieldId, filesNames);
				}
			}

			model.TaskTypeFieldValues = fieldValues;
		}

		private void BindCreatorIP(ITaskSubmitModel model, ModelBindingContext bindingContext)
		{
			// Only new tasks (Id ≤ 0) get the IP, and it is null if connection details are
			// missing.
			if (model.Id <= 0)
				model.CreatorIP = bindingContext.HttpContext?.Connection?.RemoteIpAddress?.ToString();
		}

		public Task BindModelAsync(ModelBindingContext bindingContext)
		{
			object model = bindingContext.Model;
			if (model is ITaskSubmitModel taskModel)
			{
				// Runs first so that a posted Id is already set when BindCreatorIP checks it;
				// Wait() wraps any failure in an AggregateException.
				BindTaskDefault(taskModel, bindingContext).Wait();
				BindTaskTypeFieldValues(taskModel, bindingContext);
				BindCreatorIP(taskModel, bindingContext);
			}
			
			bindingContext.Result = ModelBindingResult.Success(model);
			return Task.CompletedTask;
		}
	}
}
