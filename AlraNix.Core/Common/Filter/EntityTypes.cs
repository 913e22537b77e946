/*
 * Four entity kinds with explicit values 0 to 3.
 */
namespace AlraNix.Common.Filter
{
	public enum EntityTypes
	{
		Task = 0,
		Asset = 1,
		QuestionnaireTask = 2,
		Company = 3
	}
}
