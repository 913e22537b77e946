/*
 * Adds the created entity's Id to OperationResult and serializes under the contract name
 * OperationResult.
 */
namespace AlraNix.Domain.ViewModels
{
	using System.Runtime.Serialization;

	[DataContract(Name = "OperationResult")]
	public class CreateOperationResult : OperationResult
	{
		[DataMember]
		public int Id { get; set; }
	}
}
