/*
 * Applies the shared combo-box controller to user fields without adding anything.
 */
using AlraNix.Domain.Models;

namespace AlraNix.Mvc.MvcControllers.FieldComboBox;

public class UserFieldComboBoxController : FieldComboboxBaseController<UserFieldComboBox>
{
}
