-- AlraNix: what a fresh install needs to log in and work (after schema.sql and functions.sql).
-- Administrator: login admin, password admin (stored as lower-case unsalted MD5 hex, as RequestHelper.MD5Encode).
-- Tariff plan Free; no maxexecutors row, so the executor-seat limit of the plan applies.
CREATE FUNCTION pg_temp.l(ru text, en text) RETURNS xml LANGUAGE sql AS
$$ SELECT xmlelement(name "Language", xmlelement(name "Ru", ru), xmlelement(name "En", en)) $$;

INSERT INTO "SystemFields" ("Key", "Value") VALUES
 ('tariffplan', 'Free'), ('CurrentVersion', '1.0'), ('IncludeAPI', 'True'), ('IncludeAsteriskAPI', 'True'), ('whatsappapi', 'true');

INSERT INTO "Settings" ("Key", "Value", "FieldTypeId", "IsDisable", "SortOrder", "DescriptionRU", "DescriptionEN") VALUES
 ('SystemPath', 'http://localhost:5000', 1, false, 1, 'Адрес системы', 'System address'),
 ('DefaultLanguage', 'en', 1, false, 2, 'Язык по умолчанию', 'Default language'),
 ('TimeZone', 'UTC', 1, false, 3, 'Часовой пояс', 'Time zone'),
 ('WorkflowDefinitionRule', 'Service,TaskType', 4, false, 4, 'Определение маршрута', 'Workflow definition rule'),
 ('ServiceLevelDefinitionRule', 'Service,TaskType', 4, false, 5, 'Определение уровня обслуживания', 'Service level definition rule'),
 ('maxfilesize', '10240', 1, false, 6, 'Максимальный размер файла, КБ', 'Maximum file size, KB'),
 ('MaxFileSizeRegisterTask', '10240', 1, false, 7, 'Максимальный размер файла при регистрации заявки, КБ', 'Maximum file size on task registration, KB'),
 ('passminlength', '5', 1, false, 8, 'Минимальная длина пароля', 'Minimum password length'),
 ('UseStrongPasswords', 'false', 1, false, 9, 'Сложные пароли', 'Strong passwords'),
 ('twofactorauth', 'false', 1, false, 10, 'Двухфакторная аутентификация', 'Two-factor authentication'),
 ('UniqueLogin', 'true', 1, false, 11, 'Уникальный логин', 'Unique login'),
 ('BlockTaskCreate', 'false', 1, false, 12, 'Блокировать создание заявок без договора', 'Block task creation without a contract'),
 ('LastCommentsOnTop', 'false', 1, false, 13, 'Последние комментарии сверху', 'Last comments on top'),
 ('FullInfoInLifeCycle', 'false', 1, false, 14, 'Полная информация в истории', 'Full information in the lifecycle'),
 ('CommentAboveLifeTime', 'false', 1, false, 15, 'Комментарий над историей', 'Comment above the lifecycle'),
 ('ChangeListOfCoordinatorsInCoordinationProcess', 'false', 1, false, 16, 'Изменение согласующих в процессе согласования', 'Change coordinators during coordination'),
 ('ShowCompleteFieldFromTaskForm', 'false', 1, false, 17, 'Поле выполнения в форме заявки', 'Completion field on the task form'),
 ('ChangeStatusWhenAssignExecutor', '', 1, false, 18, 'Статус при назначении исполнителя', 'Status on executor assignment'),
 ('EditorTaskNotificationEvent', 'false', 1, false, 19, 'Не уведомлять автора изменения', 'Do not notify the editor'),
 ('ImportEmailCommentToCloseTask', 'false', 1, false, 20, 'Комментарий из почты к закрытой заявке', 'Mail comment to a closed task'),
 ('MassIncident', 'false', 1, false, 21, 'Массовые инциденты', 'Mass incidents'),
 ('DefaultTaskEvaluationId', '0', 1, false, 22, 'Оценка по умолчанию', 'Default evaluation'),
 ('DefaultDetectManagerRule', '0', 1, false, 23, 'Определение руководителя', 'Manager detection rule'),
 ('TriggerToDo', '0', 1, false, 24, 'Триггер выполнения', 'To-do trigger'),
 ('TriggerReset', '0', 1, false, 25, 'Триггер сброса', 'Reset trigger'),
 ('immediatelytime', '0', 1, false, 26, 'Время немедленного решения, мин', 'Immediate resolution time, min'),
 ('NotifyAssetOwnerChange', 'false', 1, false, 27, 'Уведомлять о смене владельца актива', 'Notify asset owner change'),
 ('SupportForExternalClients', 'false', 1, false, 28, 'Поддержка внешних клиентов', 'Support for external clients'),
 ('ServiceDeskInsideCompany', 'false', 1, false, 29, 'Служба поддержки внутри компании', 'Service desk inside the company'),
 ('AutoExpandKBTree', 'false', 1, false, 30, 'Раскрывать дерево базы знаний', 'Expand the knowledge base tree'),
 ('SystemTheme', '', 1, false, 31, 'Тема', 'Theme'),
 ('phoneregexp', '', 1, false, 32, 'Формат телефона', 'Phone format'),
 ('UniqueIdentificator', 'false', 1, false, 33, 'Уникальный идентификатор актива', 'Unique asset identifier');

INSERT INTO "RuleOption" ("Name", "EntityTypes") VALUES
 ('Service', 'Workflow,ServiceLevel'), ('TaskType', 'Workflow,ServiceLevel'), ('AssetType', 'Workflow,ServiceLevel'),
 ('Category', 'Workflow,ServiceLevel'), ('User', 'ServiceLevel'), ('Company', 'ServiceLevel');

-- task type settings: every key TaskTypeCommonSettigs and SettingsHelper read (FieldTypeId 2 bool, 3 list of values)
INSERT INTO "TaskTypeSettings" ("FieldTypeId", "Key", "Value", "NameXml", "SortOrder", "BitValue", "IntValue")
SELECT CASE WHEN k IN ('ResetReactionResolutionOnServiceChange', 'CanChangeStatusOtherThanInitial') THEN 3 ELSE 2 END, k,
       CASE WHEN k IN ('ResetReactionResolutionOnServiceChange', 'CanChangeStatusOtherThanInitial') THEN '0' ELSE 'false' END,
       pg_temp.l(k, k), n::integer, false, 0
FROM unnest(ARRAY['ParentAutoDeadline', 'RemoveExecutorsOnServiceChange', 'StatusChildDependOnStatusParent', 'StatusParentDependOnStatusChilds',
  'DeadlineChildDependOnDeadlineParent', 'OneCategoryOnTicket', 'OneExecutorOnTicket', 'ExecutorsFromExecutorGroup', 'MassIncident',
  'ExecutorWithoutRightOfRefusal', 'ChangeServiceCommentRequired', 'ChangeDeadlineCommentRequired', 'ResetReactionResolutionOnServiceChange',
  'ResetTicketCategoryOnInitialStatus', 'RemoveParticipantsOnInitialStatus', 'CantChangeServiceNotInitial', 'CanChangeStatusOtherThanInitial',
  'ResetReactionResolutionOnInitialStatus', 'ExpendituresRequired', 'RecalculateSLATiming', 'ResetPriorityOnServiceChange',
  'RemoveExecutorsOnInitialStatus']) WITH ORDINALITY AS t(k, n);

-- permissions (aliases as the code names them, lower case) and roles: 1 administrator, 2 executor (TypeId 1), 3 client (TypeId 2)
INSERT INTO "PermissionGroup" ("Id", "Name") VALUES (1, 'Administration'), (2, 'Tasks'), (3, 'Users and companies'), (4, 'Assets'), (5, 'Reports');
INSERT INTO "Permission" ("Alias", "NameRU", "NameEN", "PermissionGroupId")
SELECT a, a, a, g FROM (VALUES
 ('adminpanel', 1), ('editsettings', 1), ('editservices', 1), ('editallservices', 1), ('editownservices', 1), ('edittasktypes', 1),
 ('editworkflows', 1), ('editservicelevels', 1), ('editnotifications', 1), ('editroles', 1), ('vieweventlog', 1), ('editfilters', 1),
 ('editkb', 1), ('callcentreoperator', 1),
 ('createtask', 2), ('execute', 2), ('assignselfexecutor', 2), ('assignotherexecutors', 2), ('assignselfparticipant', 2),
 ('assignotherparticipants', 2), ('editothersexpenses', 2), ('canaddcategorytoservice', 2), ('receiveescalation', 2),
 ('startpagetask', 2), ('showdashboard', 2),
 ('editusers', 3), ('viewusers', 3), ('deleteusers', 3), ('showusersall', 3), ('editmyaccount', 3), ('editowncompanyusers', 3),
 ('editrate', 3), ('viewrate', 3),
 ('editassets', 4), ('viewassets', 4), ('browseallassets', 4), ('browseownassets', 4), ('browseowncompanyassets', 4),
 ('browseowndepartmentassets', 4), ('editallassets', 4), ('editownassets', 4), ('editowncompanyassets', 4),
 ('editowndepartmentassets', 4), ('edittaskassets', 4), ('createtaskassets', 4),
 ('viewreports', 5), ('browsealldatainreports', 5), ('browsedatawithrightsinreports', 5)) v(a, g);
-- the ids that the code names (ServiceUserViewSpecifications.Executors, TaskUserController, UserController): 101 createtask, 401 execute, 402 assignselfexecutor
UPDATE "Permission" SET "Id" = CASE "Alias" WHEN 'createtask' THEN 101 WHEN 'execute' THEN 401 ELSE 402 END WHERE "Alias" IN ('createtask', 'execute', 'assignselfexecutor');

INSERT INTO "Role" ("Id", "TypeId", "SortOrder", "NameXml", "DescriptionXml", "AcronymXml") VALUES
 (1, 1, 1, pg_temp.l('Администратор', 'Administrator'), pg_temp.l('Все права', 'All permissions'), pg_temp.l('Адм', 'Adm')),
 (2, 1, 2, pg_temp.l('Исполнитель', 'Executor'), pg_temp.l('Исполнитель заявок', 'Executes tasks'), pg_temp.l('Исп', 'Exe')),
 (3, 2, 3, pg_temp.l('Клиент', 'Client'), pg_temp.l('Создаёт заявки', 'Creates tasks'), pg_temp.l('Кл', 'Cl'));
-- the administrator gets every alias but the one that narrows reports to the user's own rights
INSERT INTO "RolePermission" ("RoleId", "PermissionId") SELECT 1, "Id" FROM "Permission" WHERE "Alias" <> 'browsedatawithrightsinreports';
INSERT INTO "RolePermission" ("RoleId", "PermissionId") SELECT 2, "Id" FROM "Permission" WHERE "Alias" IN
 ('createtask', 'execute', 'assignselfexecutor', 'assignotherexecutors', 'assignselfparticipant', 'assignotherparticipants',
  'canaddcategorytoservice', 'receiveescalation', 'showdashboard', 'viewusers', 'editmyaccount', 'viewassets', 'browseallassets',
  'edittaskassets', 'createtaskassets', 'viewreports', 'browsedatawithrightsinreports', 'editfilters', 'viewrate');
INSERT INTO "RolePermission" ("RoleId", "PermissionId") SELECT 3, "Id" FROM "Permission" WHERE "Alias" IN
 ('createtask', 'assignselfparticipant', 'editmyaccount', 'browseownassets', 'createtaskassets');
-- the administrator holds no narrowing "own" rights: with editowncompanyusers (which RoleController strips from executor roles)
-- UserController lets only client roles be given, with editownservices ServiceController opens only services the admin owns,
-- with the browseown*assets rights AssetSpecification lists only assets whose owner is in the admin's company (none synced from Zabbix)
DELETE FROM "RolePermission" WHERE "RoleId" = 1 AND "PermissionId" IN (SELECT "Id" FROM "Permission" WHERE "Alias" IN ('editowncompanyusers', 'editownservices',
 'browseownassets', 'browseowncompanyassets', 'browseowndepartmentassets'));

-- the own company and the administrator; the company's service desk address is the SystemPath setting, as a company made through the API without one gets
INSERT INTO "Company" ("Id", "Name", "FullName", "Level", "TypeId", "IsArchive", "NotifyDirectorOnRegistration", "DefaultRoleId", "ServiceDeskPath")
VALUES (1, 'My company', 'My company', 0, 1, false, false, 3, (SELECT "Value" FROM "Settings" WHERE "Key" = 'SystemPath'));
INSERT INTO "User" ("Id", "Name", "Login", "Password", "Email", "CompanyId", "RoleId", "DetectManagerRule", "IsArchive", "FailedAttempts", "CurrentLanguage", "SearchString")
VALUES (1, 'Administrator', 'admin', md5('admin'), 'admin@localhost', 1, 1, 0, false, 0, 'en', 'administrator admin admin@localhost');
INSERT INTO "UserData" ("UserId", "Data") VALUES (1, '<data/>');
INSERT INTO "Settings" ("Key", "Value", "FieldTypeId", "IsDisable", "SortOrder", "DescriptionRU", "DescriptionEN")
VALUES ('AnonymousId', '1', 1, false, 34, 'Пользователь для анонимных заявок', 'User of anonymous tasks');

-- statuses, priorities, evaluations, a task type
INSERT INTO "Status" ("Id", "NameXml", "SortOrder", "IsInitial", "IsFinal", "IsFixed", "IsConcurrence", "IsExternal", "IsDeadlineAccountingPaused",
                      "IsCommentRequired", "ShowOnDashboard", "Color") VALUES
 (1, pg_temp.l('Новая', 'New'), 1, true, false, false, false, false, false, false, true, '#3c8dbc'),
 (2, pg_temp.l('В работе', 'In progress'), 2, false, false, false, false, false, false, false, true, '#f39c12'),
 (3, pg_temp.l('На согласовании', 'Coordination'), 3, false, false, false, true, false, true, false, true, '#605ca8'),
 (4, pg_temp.l('Выполнена', 'Resolved'), 4, false, false, true, false, false, true, false, true, '#00a65a'),
 (5, pg_temp.l('Закрыта', 'Closed'), 5, false, true, true, false, false, true, false, false, '#777777'),
 (6, pg_temp.l('Отменена', 'Cancelled'), 6, false, true, false, false, false, true, true, false, '#dd4b39');
INSERT INTO "Priority" ("Id", "NameXml", "SortOrder") VALUES
 (1, pg_temp.l('Низкий', 'Low'), 3), (2, pg_temp.l('Средний', 'Normal'), 2), (3, pg_temp.l('Высокий', 'High'), 1);
INSERT INTO "Evaluation" ("Id", "Number", "isArchive", "NameXml") VALUES
 (1, 1, false, pg_temp.l('Плохо', 'Bad')), (2, 2, false, pg_temp.l('Удовлетворительно', 'Fair')), (3, 3, false, pg_temp.l('Хорошо', 'Good')),
 (4, 4, false, pg_temp.l('Отлично', 'Excellent'));
INSERT INTO "TaskType" ("Id", "NameXml", "DescriptionXml", "SortOrder", "IsArchive", "IsStandart", "NotDeleted", "UseComplexOrder")
VALUES (1, pg_temp.l('Заявка', 'Request'), pg_temp.l('Обычная заявка', 'Standard request'), 1, false, true, true, false);
-- main fields of the task type and who may fill / edit them
INSERT INTO "TaskTypeMainField" ("TaskTypeId", "MainField", "NameXml") SELECT 1, f, pg_temp.l(n, n)
FROM (VALUES (1, 'Name'), (2, 'Description'), (3, 'Status'), (4, 'Priority'), (5, 'Deadline'), (6, 'Categories'), (7, 'Files'), (8, 'Assets'),
 (9, 'Comment'), (10, 'Lifetime'), (11, 'Expenses'), (12, 'Creator'), (13, 'Executors'), (14, 'ExecutorGroups'), (15, 'Participants'),
 (16, 'SystemFields'), (17, 'IsCommentHiddenForClient'), (18, 'Issuer')) v(f, n);
INSERT INTO "TaskTypeMainFieldPermission" ("TaskTypeMainFieldId", "RoleId", "CanCreate", "CanEdit", "IsRequired")
SELECT m."Id", r."Id", r."Id" <> 3 OR m."MainField" IN (1, 2, 4, 6, 7, 8, 9, 10, 15),
       r."Id" <> 3 OR m."MainField" IN (7, 9, 10), m."MainField" = 1
FROM "TaskTypeMainField" m CROSS JOIN "Role" r;

-- the default workflow: every role may create (-> New); executors move the task on, the client closes or reopens it
INSERT INTO "Workflow" ("Id", "Name") VALUES (1, 'Default');
INSERT INTO "WorkflowStatus" ("WorkflowId", "StatusId") SELECT 1, "Id" FROM "Status";
INSERT INTO "WorkflowRole" ("WorkflowId", "RoleId") SELECT 1, "Id" FROM "Role";
INSERT INTO "WorkflowStatusMatrix" ("WorkflowId", "FromStatusId", "ToStatusId", "RoleId", "IsConcurrence")
SELECT 1, NULL, 1, "Id", false FROM "Role"
UNION ALL SELECT 1, f, t, r, false FROM (VALUES (1, 2), (1, 4), (1, 6), (2, 4), (2, 6), (2, 1), (4, 5), (4, 2), (5, 2), (6, 2)) v(f, t)
  CROSS JOIN (VALUES (1), (2)) r(r)
UNION ALL SELECT 1, f, t, 3, false FROM (VALUES (4, 5), (4, 2), (1, 6)) v(f, t);
-- coordination: in progress -> coordination -> resolved / in progress
INSERT INTO "WorkflowStatusMatrix" ("WorkflowId", "FromStatusId", "ToStatusId", "RoleId", "IsConcurrence")
SELECT 1, f, t, r, false FROM (VALUES (2, 3), (3, 4), (3, 2)) v(f, t) CROSS JOIN (VALUES (1), (2)) r(r);
-- administrators and executors may edit their last comment for 15 minutes
UPDATE "Role" SET "CommentEditTimeout" = 15 WHERE "Id" IN (1, 2);
INSERT INTO "WorkflowRule" ("IsDefault", "WorkflowId", "Weight") VALUES (true, 1, 0);

-- a service level (minutes per priority) applying to everything, and the service with the administrator as executor
INSERT INTO "ServiceLevel" ("Id", "Name", "Description", "SortOrder") VALUES (1, 'Standard', 'Standard service level', 1);
INSERT INTO "ServiceLevelPriority" ("ServiceLevelId", "PriorityId", "ReactionTime", "ResolutionTime") VALUES
 (1, 1, 480, 4800), (1, 2, 240, 2400), (1, 3, 60, 480);
INSERT INTO "ServiceLevelRule" ("ServiceLevelId", "Weight") VALUES (1, 0);
INSERT INTO "Service" ("Id", "Level", "OrderNumber", "FullName", "BreadCrumbs", "IsArchive", "Enabled", "IsExternal", "IsPublic", "DefaultPriorityId", "NameXml", "DescriptionXml")
VALUES (1, 0, 1, 'General support', '', false, true, false, true, 2, pg_temp.l('Общая поддержка', 'General support'), pg_temp.l('Заявки по всем вопросам', 'Requests of any kind'));
INSERT INTO "ServiceTaskType" ("ServiceId", "TaskTypeId") VALUES (1, 1);
INSERT INTO "ServiceCompany" ("ServiceId", "CompanyId") VALUES (1, 1);
INSERT INTO "ServiceUser" ("ServiceId", "UserId", "RoleId", "IsDeleted", "DirectLink") VALUES (1, 1, 1, false, true);
UPDATE "User" SET "DefaultServiceId" = 1 WHERE "Id" = 1;

-- notification templates, numbered as TemplateType: one default per type; 2, 4, 9, 12 and 17 (two-factor code) are read with First(), 8 and 11 by the agent;
-- a task mail's subject puts "#"/"№" before %id%, where the mail import (SelfSystemNumberTemplateChecker) reads the task a reply comments on
INSERT INTO "NotificationTemplate" ("TypeId", "SortOrder", "isDefault", "CutMessage", "SetAttachment", "AttachmentType", "NameXml", "SubjectXml", "MessageXml") VALUES
 (1, 1, true, false, false, 0, pg_temp.l('Уведомление по заявке', 'Task notification'), pg_temp.l('Заявка №%id%: %name%', 'Task #%id%: %name%'),
     pg_temp.l('Заявка %id% «%name%»: статус %status%, приоритет %priority%, срок %deadline%, исполнители %executors%. %lastcomments% %systempath%',
               'Task %id% "%name%": status %status%, priority %priority%, deadline %deadline%, executors %executors%. %lastcomments% %systempath%')),
 (7, 1, true, false, false, 0, pg_temp.l('SMS', 'SMS'), pg_temp.l('Заявка %id%', 'Task %id%'), pg_temp.l('Заявка %id%: %status%', 'Task %id%: %status%')),
 (2, 1, true, false, false, 0, pg_temp.l('Новый пользователь', 'New user'), pg_temp.l('Регистрация', 'Registration'),
     pg_temp.l('Адрес: %path%, логин: %user%, пароль: %password%', 'Address: %path%, login: %user%, password: %password%')),
 (4, 1, true, false, false, 0, pg_temp.l('Профиль пользователя', 'User profile'), pg_temp.l('Ваш профиль', 'Your profile'),
     pg_temp.l('%username%, %email%, %phone%, %position%, %company%, %systemrole%. Адрес: %path%, логин: %user%, пароль: %password%',
               '%username%, %email%, %phone%, %position%, %company%, %systemrole%. Address: %path%, login: %user%, password: %password%')),
 (16, 1, true, false, false, 0, pg_temp.l('Смена владельца актива', 'Asset owner change'), pg_temp.l('Актив %inventorynumber%', 'Asset %inventorynumber%'),
     pg_temp.l('Владелец: %oldowner% -> %owner%. %comment%', 'Owner: %oldowner% -> %owner%. %comment%')),
 (9, 1, true, false, false, 0, pg_temp.l('Низкая оценка', 'Low evaluation'), pg_temp.l('Низкая оценка', 'Low evaluation'),
     pg_temp.l('Оценка %lowquestionnairemark%', 'Evaluation %lowquestionnairemark%')),
 (12, 1, true, false, false, 0, pg_temp.l('Подтверждение расписания', 'Schedule confirmation'), pg_temp.l('Изменение расписания', 'Schedule change'),
     pg_temp.l('%username%: расписание изменено. %schedulelink{"Расписание"}% %confirmlink{"Подтвердить"}%', '%username%: the schedule has changed. %schedulelink{"Schedule"}% %confirmlink{"Confirm"}%')),
 (8, 1, true, false, false, 0, pg_temp.l('Подписка на фильтр', 'Filter subscription'), pg_temp.l('%pagename%: %filtername%', '%pagename%: %filtername%'),
     pg_temp.l('%user%, по подписке на фильтр «%filtername%»: %path%', '%user%, your subscription to the filter "%filtername%": %path%')),
 (11, 1, true, false, false, 0, pg_temp.l('Заявку нужно закрыть', 'Task must be closed'), pg_temp.l('Закройте заявку №%id%', 'Please close task #%id%'),
     pg_temp.l('Заявка %id% «%name%» решена. Закройте её, если всё в порядке: %systempath%', 'Task %id% "%name%" is resolved. Please close it if all is well: %systempath%')),
 (13, 1, true, false, false, 0, pg_temp.l('Push-уведомление', 'Push notification'), pg_temp.l('Заявка %id%', 'Task %id%'), pg_temp.l('Заявка %id%: %status%', 'Task %id%: %status%')),
 (17, 1, true, false, false, 0, pg_temp.l('Код входа', 'Sign-in code'), pg_temp.l('Код входа', 'Sign-in code'),
     pg_temp.l('%username%, ваш код: %code%', '%username%, your code: %code%'));

-- knowledge base permissions, export template types, company document types
INSERT INTO "KBPermission" ("Id", "NameRU", "NameEN", "Alias", "CanView", "CanCreate", "CanEdit", "CanPublicate", "CanEditRights", "IsAdmin") VALUES
 (1, 'Чтение', 'Read', 'read', true, false, false, false, false, false),
 (2, 'Автор', 'Author', 'author', true, true, false, false, false, false),
 (3, 'Редактор', 'Editor', 'editor', true, true, true, true, false, false),
 (4, 'Администратор', 'Administrator', 'admin', true, true, true, true, true, true);

-- knowledge base: root folder (KBDocument.ivp/List/1), administered by the administrator (its subfolders take its permissions)
INSERT INTO "KBFolder" ("Id", "ParentId", "Name", "Path", "SortOrder") VALUES (1, NULL, 'База знаний', '1|', 0);
INSERT INTO "KBFolderPermission" ("FolderId", "PermissionId", "UserId") VALUES (1, 4, 1);

INSERT INTO "ExportTemplateType" ("Id", "Name") VALUES (1, 'Tasks'), (2, 'Assets'), (3, 'Users'), (4, 'Companies');
INSERT INTO "CompanyDocumentType" ("Id", "Name") VALUES (1, 'Document'), (2, 'Contract');
-- AD sync exclusions: 1 a department or group left out at the wizard's directory step, 2 a user's group (AddExcludedGroup).
INSERT INTO "ADSyncExcludedGroupType" ("Id", "Name") VALUES (1, 'Department'), (2, 'User group');

-- SMS gateway: the settings screen picks and fills a stored gateway (none enabled until saved)
INSERT INTO "SmsGateway" ("Name", "FromPhone", "UserName", "Password", "GatewayURL", "SiteURL", "Disabled") VALUES ('MTC', '', '', '', '', '', true);

-- the global dashboard gauges that GaugeController computes (each user's dashboard copies them); Name is a resource key
INSERT INTO "Gauge" ("Name", "Action", "Suffix", "TargetValue", "MaxValue", "Ticks", "GreenRangeStart", "GreenRangeEnd", "YellowRangeStart", "YellowRangeEnd",
                     "RedRangeStart", "RedRangeEnd", "ShowOnDashBoard", "ShowOrder") VALUES
 ('Reports.AverageEvaluation', 'gauge.ivp/averageevaluation', '', 3, 4, 5, 3, 4, 2, 3, 0, 2, true, 1),
 ('Reports.CompletedOnTimePercent', 'gauge.ivp/ticketsintime', '%', 90, 100, 11, 90, 100, 70, 90, 0, 70, true, 2),
 ('Reports.ReactionInTimePercent', 'gauge.ivp/reactionintime', '%', 90, 100, 11, 90, 100, 70, 90, 0, 70, true, 3);

-- targets of the analytical report's ITIL and quality-of-service indicators, in hours (the report reads them by keyword)
INSERT INTO "Indicator" ("Keyword", "Target") VALUES ('ITIL', 8), ('QualityOfService', 8);

-- identity sequences past the ids given above
DO $$
DECLARE r record;
BEGIN
  FOR r IN SELECT c.table_name FROM information_schema.columns c WHERE c.table_schema = 'public' AND c.column_name = 'Id' AND c.is_identity = 'YES' LOOP
    EXECUTE format('SELECT setval(pg_get_serial_sequence(%L, ''Id''), COALESCE((SELECT max("Id") FROM public.%I), 0) + 1, false)',
                   'public."' || r.table_name || '"', r.table_name);
  END LOOP;
END $$;
