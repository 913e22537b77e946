namespace AlraNix.Domain.ViewModels;

using Common.Domain;
using Common.Helpers;

/// <summary>
/// The task expense view.
/// </summary>
public class TaskExpenseView : IEntity
{
    /// <summary>
    /// Gets or sets the id.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Gets or sets the rate.
    /// </summary>
    public decimal Rate { get; set; }

    /// <summary>Gets or sets the account ID.</summary>
    public int UserId { get; set; }

    /// <summary>Gets the hashed account ID</summary>
    public string UserHashId => FormatHelper.EncodeRsa(UserId.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Gets or sets the date.
    /// </summary>
    public System.DateTime Date { get; set; }

    /// <summary>
    /// Gets or sets the comments.
    /// </summary>
    public string Comments { get; set; }

    /// <summary>
    /// Gets or sets the user name.
    /// </summary>
    public string UserName { get; set; }

    /// <summary>
    /// Gets or sets the minutes.
    /// </summary>
    public int Minutes { get; set; }
}
