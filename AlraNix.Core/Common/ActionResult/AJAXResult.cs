/*
 * Serializable AJAX response envelope with a success flag and optional id, result and description;
 * the generic subclass adds an entity list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AlraNix.Common.ActionResult
{
	[DataContract]
	public class AJAXResult<TEntity> : AJAXResult
	{
		[DataMember]
		public List<TEntity> Entities { get; set; }

		public AJAXResult()
		{
			Entities = new List<TEntity>();
		}
	}

	[DataContract]
	public class AJAXResult
	{
		[DataMember]
		public bool IsOK { get; set; }

		[DataMember]
		public string? Id { get; set; }

		[DataMember]
		public string? Result { get; set; }
		
		[DataMember]
		public string? Description { get; set; }

		public AJAXResult(Exception ex)
		{
			IsOK = false;
			string description = ex.Message;
			// Appends each inner exception message on its own line, e.g. outer "Save failed"
			// wrapping "Timeout" gives "Save failed\nTimeout".
			for (Exception innerException = ex.InnerException; innerException != null; innerException = innerException.InnerException)
				description = description + "\n" + innerException.Message;
			Description = description;
		}

		public AJAXResult(bool isOK)
		{
			IsOK = isOK;
		}

		/// <summary>
		/// Defaults to success.
		/// </summary>
		public AJAXResult() : this(true)
		{
		}
	}
}
