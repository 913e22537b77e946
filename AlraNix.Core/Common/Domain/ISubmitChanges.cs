/*
 * Declares two parameterless methods, SubmitChanges and SubmitIfChanged, whose behavior belongs to
 * implementers.
 */
namespace AlraNix.Common.Domain
{
	public interface ISubmitChanges
	{
		void SubmitChanges();
		void SubmitIfChanged();
	}
}
