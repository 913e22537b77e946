namespace AlraNix.Mvc.Controllers
{
    public partial class UserController
    {
    }
}
