using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    public partial class AlraNixDataContext
    {
        public virtual DbSet<Category> Categories { get; set; }
        public virtual DbSet<Priority> Priorities { get; set; }
        public virtual DbSet<Evaluation> Evaluations { get; set; }
        public virtual DbSet<Settings> Settings { get; set; }
        public virtual DbSet<OperatorStatus> OperatorStatus { get; set; }
        public virtual DbSet<Indicator> Indicators { get; set; }
        public virtual DbSet<CurrencyRate> CurrencyRates { get; set; }
        public virtual DbSet<RuleOption> RuleOptions { get; set; }
    }
}
