/*
 * Declares a callback signature that receives an untyped context object and entity object.
 */
namespace AlraNix.Web.Infrastructure.Controller
{
    public delegate void EntityControllerEvent(object context, object entity);
}
