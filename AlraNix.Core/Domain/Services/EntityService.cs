using System.Linq;
using System.Threading.Tasks;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AutoMapper;

namespace AlraNix.Domain.Services
{
    /// <summary>
    /// View and save of one entity: values pass between entity, view model and submit model through TInterface.
    /// </summary>
    public class EntityService<TEntity, TViewModel, TSubmitModel, TInterface>
        where TEntity : class, TInterface, IEntity, new()
        where TViewModel : class, TInterface, IEntity, new()
        where TSubmitModel : class, TInterface, IEntity, new()
    {
        protected readonly AlraNixDataContext _dc;
        protected readonly IMapper _mapper;

        public EntityService(AlraNixDataContext dc, IMapper mapper)
        {
            _dc = dc;
            _mapper = mapper;
        }

        protected TEntity Load(int id)
        {
            var model = id != 0 ? _dc.Set<TEntity>().FirstOrDefault(e => e.Id == id) : new TEntity();
            return model ?? throw new AlraNixWebException(404);
        }

        public virtual TViewModel View(int id, IAlraNixIdentity identity)
        {
            var model = Load(id);
            var viewModel = new TViewModel();
            _mapper.Map(model, viewModel, typeof(TInterface), typeof(TInterface));
            PrepareView(viewModel, model, identity);
            return viewModel;
        }

        public virtual async Task<int> Update(TSubmitModel submitModel, IAlraNixIdentity identity)
        {
            var model = Load(submitModel.Id);
            BeforeEntityInitialized(model, submitModel, identity);
            _mapper.Map(submitModel, model, typeof(TInterface), typeof(TInterface));
            if (submitModel.Id == 0)
                _dc.Set<TEntity>().Add(model);
            BeforeSubmit(model, submitModel, identity);
            await _dc.SubmitChangesAsync();
            return model.Id;
        }

        protected virtual void PrepareView(TViewModel viewModel, TEntity model, IAlraNixIdentity identity)
        {
        }

        protected virtual void BeforeEntityInitialized(TEntity entity, TSubmitModel submitModel, IAlraNixIdentity identity)
        {
        }

        protected virtual void BeforeSubmit(TEntity model, TSubmitModel submitModel, IAlraNixIdentity identity)
        {
        }
    }
}
