/*
 * Offers a specification that matches every task type, for callers that need an ISpecification but
 * no filtering.
 */
using AlraNix.Domain.Models;
using AlraNix.Specifications;
using Task = AlraNix.Domain.Models.Task;


namespace AlraNix.Domain.Specifications
{
    public static class TaskTypeSpecifications
    {
        public static ISpecification<TaskType> AllTaskTypes(AlraNixDataContext dc)
        {
            return new Specification<TaskType>(c => true);
        }
    }
}
