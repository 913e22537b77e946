using AlraNix.Helpers;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace AlraNix.Web.Infrastructure.Controller
{
	/// <summary>
	/// Содержит интерфейс работы с контроллером
	/// </summary>
	public static class ControllerFactory
	{
		/// <summary>
		/// Список сборок проекта, в которых будет производиться поиск контроллеров
		/// </summary>
		private static IEnumerable<Assembly> Assemblies { get; set; }

		/// <summary>
		/// Фабричный метод, возвращает класс-контроллер для запрашиваемого контроллера.
		/// Может вернуть NULL, если контроллер не обнаружен
		/// </summary>
		/// <param name="key">Ключ контроллера</param>
		public static IController GetController(string key)
		{
			// Если переданный ключ содержит расширение *.ivp, удаляем его
			if (key.EndsWith(".ivp"))
				key = key.Remove(key.Length - 4, 4);

			// Если переданный ключ не оканчивается на "controller", дописываем
			if (!key.EndsWith("controller", StringComparison.InvariantCultureIgnoreCase))
				key += "Controller";

			// Controller types are cached under "ControllerTypes" for a year; a new instance is
			// still created for every call.
			var context = AppServicesHelper.HttpContext_Current;

			// Получение информации о контроллерах из кэширования
			var cache = AppServicesHelper.Cache(context).Get("ControllerTypes") as Hashtable;
			if (cache is null)
			{
				cache = new Hashtable();
				AppServicesHelper.Cache(context).Set("ControllerTypes", cache, DateTime.Now.AddYears(1));
			}

			// Проверка наличия типа в кэше
			if (cache[key] != null)
			{
				// Пытаемся привести тип, закэшированный в кэш, проверяем на NULL
				if (cache[key] is Type controllerType)
					// Тип определен, создаем корректный экземпляр контроллера
					return Activator.CreateInstance(controllerType) as IController;
			}

			// Пытаемся получить тип контроллера глобально - по всем сборкам
			Type tp = GlobalGetType(key);

			// Если не нашли, возвращаем NULL
			if (tp is null)
				return null;

			// Сохраняем тип контроллера в кэш
			lock (cache)
				cache[key] = tp;

			// Создаем корректный экземпляр контроллера
			return Activator.CreateInstance(tp) as IController;
		}

		/// <summary>
		/// Возвращает метод контроллера с именем, переданным параметром
		/// </summary>
		/// <param name="controller">Ссылка на контроллер</param>
		/// <param name="action">Имя действия</param>
		/// <param name="paramCount">Количество параметров</param>
		public static MethodInfo GetAction(IController controller, string action, int paramCount)
		{
			if (controller is null)
				return null;

			var context = AppServicesHelper.HttpContext_Current;

			// По кешу определяем действия для пары "контроллер-действие"
			var cache = AppServicesHelper.Cache(context).Get("ControllerActions") as Hashtable;

			if (cache is null)
			{
				cache = new Hashtable();
				AppServicesHelper.Cache(context).Set("ControllerActions", cache, DateTime.Now.AddYears(1));
			}

			// Key is type name, lowercased action and argument count, e.g.
			// "TaskController.index.0".
			string key = string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", controller.GetType().Name, action, paramCount);

			if (cache[key] != null)
				return cache[key] as MethodInfo;

			// The first matching public method wins, so overloads with the same arity are taken in
			// reflection order. Misses are not cached.
			foreach (MethodInfo method in controller.GetType().GetMethods())
			{
				// Поиск действия по имени    
				if (method.Name.ToLower() != action)
					continue;

				// Количество параметров
				if (method.GetParameters().Length != paramCount)
					continue;

				// Служебные методы базовых классов и аксессоры свойств действиями не являются
				if (!IsActionMethod(method))
					continue;

				// Если мы здесь - имя действия совпало, кол-во параметров устраивает
				lock (cache)
					cache[key] = method;

				return method;
			}
			return null;
		}

		/// <summary>
		/// Проверяет, может ли метод контроллера вызываться как действие
		/// </summary>
		/// <param name="method">Метод контроллера</param>
		private static bool IsActionMethod(MethodInfo method) =>
			!method.IsSpecialName &&
			!method.IsGenericMethodDefinition &&
			method.DeclaringType != typeof(object) &&
			method.DeclaringType != typeof(ControllerBase);

		/// <summary>
		/// Возаращает тип по его имени. Поиск ведется во всех сборках
		/// </summary>
		/// <param name="typeName">Имя искомого типа</param>
		private static Type GlobalGetType(string typeName)
		{
			Type tp = null;

			// The assembly list is captured on first use; assemblies loaded afterwards are not
			// searched.
			if (Assemblies is null || !Assemblies.Any())
			{
				// Список сборок проекта
				AppDomain domain = AppDomain.CurrentDomain;

				Assemblies = domain.GetAssemblies();
			}

			// Путь поиска контроллеров
			typeName = "AlraNix.Mvc.Controllers." + typeName;

			// Search ignores case within AlraNix.Mvc.Controllers; a name found in two
			// assemblies is treated as not found.
			foreach (Type t in Assemblies.Select(ass => ass.GetType(typeName, false, true)))
			{
				// Если мы здесь - то найден тип в сборке и мы еще нашли его ранее
				if (tp != null && t != null)
					return null;

				// Тип найден в этой сборке.
				// Предполагаем что сборка одна
				if (t != null)
					tp = t;
			}

			 return tp;
		}
	}
}
