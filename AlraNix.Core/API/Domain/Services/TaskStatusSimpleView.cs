/*
 * Declares internal delegate types, usable only inside this assembly. Each one turns a single
 * domain object into a simplified view: a status with an int-keyed map of required fields, a
 * service stage, a priority, or an auto-assign view built from a status or a category.
 */
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using System.Collections.Generic;

namespace AlraNix.API.Domain.Services
{
    internal delegate TaskStatusSimpleView GetStatusSimpleView(StatusView statusView, Dictionary<int, string> requiredFields);

    internal delegate ServiceStageSimpleView GetServiceStageSimpleView(ServiceStageView serviceStage);

    internal delegate TaskPrioritySimpleView GetPrioritySimpleView(PriorityView priorityView);

    internal delegate AutoAssignsStatusChangeView GetAutoAssignsStatusChange(Status status);

    internal delegate AutoAssignsTaskCreateView GetAutoAssignsTaskCreate(Category category);
}
