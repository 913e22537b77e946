/*
 * Pairs a department with its parent and a depth level; all three are set once by the constructor
 * and are read-only afterwards.
 */
namespace AlraNix.Domain.ViewModels
{
    public class ADDepartmentLeaf
    {
        public int Level { get; private set; }

        public ADDepartment Parent { get; private set; }

        public ADDepartment Entity { get; private set; }

        public ADDepartmentLeaf(int level, ADDepartment parent, ADDepartment entity)
        {
            Level = level;
            Parent = parent;
            Entity = entity;
        }
    }
}
