/*
 * Requires implementers to provide a single parameterless method that returns nothing.
 */
namespace AlraNix.Web.Infrastructure.Controller
{
    public interface IInitController
    {
        void InitView();
    }
}
