-- AlraNix: the views, functions, procedures and triggers the code calls (after schema.sql).
-- Function names are quoted as in AlraNixDataContext.Functions.cs. Custom fields are <data><field id="N">value</field></data>;
-- localized names are <x><Ru>..</Ru><En>..</En></x> (the language element, else En, else the first non-empty one).

-- helpers
CREATE OR REPLACE FUNCTION public.lang_text(x xml, lang text) RETURNS text LANGUAGE sql IMMUTABLE AS $$
  SELECT COALESCE(
    NULLIF((SELECT v FROM XMLTABLE('/*/*' PASSING x COLUMNS n text PATH 'local-name()', v text PATH '.') t
            WHERE n = initcap(COALESCE(lang, 'En')) LIMIT 1), ''),
    NULLIF((SELECT v FROM XMLTABLE('/*/En' PASSING x COLUMNS v text PATH '.') t LIMIT 1), ''),
    (SELECT v FROM XMLTABLE('/*/*' PASSING x COLUMNS v text PATH '.') t WHERE v <> '' LIMIT 1),
    CASE WHEN x IS NULL THEN NULL ELSE '' END)
$$;

CREATE OR REPLACE FUNCTION public.field_value(data xml, field_id integer) RETURNS text LANGUAGE sql IMMUTABLE AS $$
  SELECT v FROM XMLTABLE('//field' PASSING data COLUMNS id text PATH '@id', v text PATH '.') t WHERE id = field_id::text LIMIT 1
$$;

CREATE OR REPLACE FUNCTION public."uf_TryConvertToNumeric"(value text) RETURNS numeric LANGUAGE plpgsql IMMUTABLE AS $$
BEGIN
  RETURN NULLIF(replace(btrim(value), ',', '.'), '')::numeric;
EXCEPTION WHEN others THEN RETURN NULL;
END $$;

CREATE OR REPLACE FUNCTION public.try_date(value text) RETURNS timestamp LANGUAGE plpgsql IMMUTABLE AS $$
BEGIN
  RETURN COALESCE(NULLIF(btrim(value), '')::timestamp, '1900-01-01');
EXCEPTION WHEN others THEN RETURN '1900-01-01';
END $$;

-- custom fields: tasks (TaskFieldValues first, as Task.GetAttribute), users (UserData), companies, assets
CREATE OR REPLACE FUNCTION public.task_field(task_id integer, field_id integer) RETURNS text LANGUAGE sql STABLE AS $$
  SELECT COALESCE(
    (SELECT COALESCE(v."Value", v."ComboboxId"::text, v."NumericValue"::text, v."DateValue"::text, lower(v."BitValue"::text), '')
       FROM public."TaskFieldValues" v WHERE v."TaskId" = task_id AND v."FieldId" = field_id AND NOT v."IsDeleted" LIMIT 1),
    (SELECT public.field_value(t."Data", field_id) FROM public."Task" t WHERE t."Id" = task_id))
$$;

CREATE OR REPLACE FUNCTION public."uf_GetTaskAttribute"("taskId" integer, "typeId" integer, "taskTypeId" integer, "fieldId" integer, lang text)
RETURNS text LANGUAGE sql STABLE AS $$
  SELECT CASE WHEN "typeId" IS DISTINCT FROM "taskTypeId" THEN NULL
    ELSE (SELECT CASE WHEN lang IS NOT NULL AND v ~ '^\d+$'
                       THEN COALESCE((SELECT public.lang_text(c."NameXml", lang) FROM public."TaskTypeComboBox" c
                                      WHERE c."Id" = v::integer AND c."TaskTypeFieldId" = "fieldId"), v)
                       ELSE v END
          FROM public.task_field("taskId", "fieldId") v) END
$$;

CREATE OR REPLACE FUNCTION public."uf_GetDateTaskAttribute"("taskId" integer, "fieldId" integer) RETURNS timestamp LANGUAGE sql STABLE AS $$
  SELECT COALESCE((SELECT v."DateValue" FROM public."TaskFieldValues" v WHERE v."TaskId" = "taskId" AND v."FieldId" = "fieldId" AND NOT v."IsDeleted" LIMIT 1),
                  public.try_date(public.task_field("taskId", "fieldId")))
$$;

CREATE OR REPLACE FUNCTION public."uf_GetNumericTaskAttribute"("taskId" integer, "fieldId" integer) RETURNS real LANGUAGE sql STABLE AS $$
  SELECT COALESCE((SELECT v."NumericValue" FROM public."TaskFieldValues" v WHERE v."TaskId" = "taskId" AND v."FieldId" = "fieldId" AND NOT v."IsDeleted" LIMIT 1),
                  public."uf_TryConvertToNumeric"(public.task_field("taskId", "fieldId")))::real
$$;

CREATE OR REPLACE FUNCTION public."uf_GetUserDataAttribute"("userId" integer, "fieldId" integer) RETURNS text LANGUAGE sql STABLE AS $$
  SELECT public.field_value(d."Data", "fieldId") FROM public."UserData" d WHERE d."UserId" = "userId"
$$;
CREATE OR REPLACE FUNCTION public."uf_GetDateUserAttribute"("userId" integer, "fieldId" integer) RETURNS timestamp LANGUAGE sql STABLE AS $$
  SELECT public.try_date(public."uf_GetUserDataAttribute"("userId", "fieldId"))
$$;
CREATE OR REPLACE FUNCTION public."uf_GetNumericUserAttribute"("userId" integer, "fieldId" integer) RETURNS real LANGUAGE sql STABLE AS $$
  SELECT public."uf_TryConvertToNumeric"(public."uf_GetUserDataAttribute"("userId", "fieldId"))::real
$$;

CREATE OR REPLACE FUNCTION public."uf_GetCompanyDataAttribute"("companyId" integer, "fieldId" integer) RETURNS text LANGUAGE sql STABLE AS $$
  SELECT public.field_value(c."Data", "fieldId") FROM public."Company" c WHERE c."Id" = "companyId"
$$;
CREATE OR REPLACE FUNCTION public."uf_GetDateCompanyAttribute"("companyId" integer, "fieldId" integer) RETURNS timestamp LANGUAGE sql STABLE AS $$
  SELECT public.try_date(public."uf_GetCompanyDataAttribute"("companyId", "fieldId"))
$$;
CREATE OR REPLACE FUNCTION public."uf_GetNumericCompanyAttribute"("companyId" integer, "fieldId" integer) RETURNS real LANGUAGE sql STABLE AS $$
  SELECT public."uf_TryConvertToNumeric"(public."uf_GetCompanyDataAttribute"("companyId", "fieldId"))::real
$$;

CREATE OR REPLACE FUNCTION public."uf_GetAssetAttribute"("assetId" integer, "fieldId" integer) RETURNS text LANGUAGE sql STABLE AS $$
  SELECT COALESCE((SELECT public.field_value(a."Data", "fieldId") FROM public."Asset" a WHERE a."Id" = "assetId"),
                  (SELECT COALESCE(v."Value", v."ComboboxId"::text, v."NumericValue"::text, v."DateValue"::text, lower(v."BitValue"::text))
                     FROM public."AssetFieldValue" v WHERE v."EntityId" = "assetId" AND v."FieldId" = "fieldId" AND v."DeleteDate" IS NULL LIMIT 1))
$$;
CREATE OR REPLACE FUNCTION public."uf_GetDateAssetAttribute"("assetId" integer, "fieldId" integer) RETURNS timestamp LANGUAGE sql STABLE AS $$
  SELECT public.try_date(public."uf_GetAssetAttribute"("assetId", "fieldId"))
$$;
CREATE OR REPLACE FUNCTION public."uf_GetNumericAssetAttribute"("assetId" integer, "fieldId" integer) RETURNS real LANGUAGE sql STABLE AS $$
  SELECT public."uf_TryConvertToNumeric"(public."uf_GetAssetAttribute"("assetId", "fieldId"))::real
$$;
-- fieldsXml: <Root><AssetType id="3"><AssetTypeField dataTypeId="2">17</AssetTypeField></AssetType>...</Root>
CREATE OR REPLACE FUNCTION public."uf_GetAssetAttributeForMergedFields"("assetId" integer, "typeId" integer, "fieldsXml" text) RETURNS text LANGUAGE sql STABLE AS $$
  SELECT public."uf_GetAssetAttribute"("assetId", f.id)
  FROM XMLTABLE('/Root/AssetType/AssetTypeField' PASSING CAST("fieldsXml" AS xml) COLUMNS t integer PATH '../@id', id integer PATH '.') f
  WHERE f.t = "typeId" LIMIT 1
$$;

-- names
CREATE OR REPLACE FUNCTION public."uf_GetServiceName"("serviceId" integer, lang text) RETURNS text LANGUAGE sql STABLE AS $$
  SELECT public.lang_text(s."NameXml", lang) FROM public."Service" s WHERE s."Id" = "serviceId"
$$;
CREATE OR REPLACE FUNCTION public."uf_GetServiceDescription"("serviceId" integer, lang text) RETURNS text LANGUAGE sql STABLE AS $$
  SELECT public.lang_text(s."DescriptionXml", lang) FROM public."Service" s WHERE s."Id" = "serviceId"
$$;
CREATE OR REPLACE FUNCTION public."uf_CategoryNameOrder"(lang text) RETURNS TABLE("Id" integer, "CurrentName" text) LANGUAGE sql STABLE AS $$
  SELECT c."Id", public.lang_text(c."NameXml", lang) FROM public."Category" c
$$;
CREATE OR REPLACE FUNCTION public."uf_ServiceNameOrder"(lang text) RETURNS TABLE("Id" integer, "CurrentName" text) LANGUAGE sql STABLE AS $$
  SELECT s."Id", public.lang_text(s."NameXml", lang) FROM public."Service" s
$$;
CREATE OR REPLACE FUNCTION public."uf_KBTagValueOrder"(lang text) RETURNS TABLE("TagId" integer, "CurrentName" text) LANGUAGE sql STABLE AS $$
  SELECT t."Id", COALESCE(NULLIF(public.lang_text(t."ValueXml", lang), ''), t."Value") FROM public."KBTag" t
$$;
CREATE OR REPLACE FUNCTION public."uf_IsCategoryNameExist"(name text, "categoryId" integer, lang text) RETURNS boolean LANGUAGE sql STABLE AS $$
  SELECT EXISTS (SELECT 1 FROM public."Category" c WHERE c."Id" <> COALESCE("categoryId", 0)
                 AND lower(btrim(public.lang_text(c."NameXml", lang))) = lower(btrim(name)))
$$;

-- SDF_SplitString: the non-empty, trimmed parts
CREATE OR REPLACE FUNCTION public."SDF_SplitString"(str text, separator text) RETURNS TABLE(part text) LANGUAGE sql IMMUTABLE AS $$
  SELECT btrim(p) FROM unnest(string_to_array(str, separator)) p WHERE btrim(p) <> ''
$$;

-- task people and links as xml text: <r><u Id=".." Name=".."/></r> (XElementExtensions.GetUsers / Descendants with Name)
CREATE OR REPLACE FUNCTION public.users_xml(ids integer[]) RETURNS text LANGUAGE sql STABLE AS $$
  SELECT xmlelement(name r, (SELECT xmlagg(xmlelement(name u, xmlattributes(u."Id" AS "Id", u."Name" AS "Name")) ORDER BY u."Name")
                             FROM public."User" u WHERE u."Id" = ANY(ids)))::text
$$;
CREATE OR REPLACE FUNCTION public."uf_GetTaskExecutors"("taskId" integer) RETURNS text LANGUAGE sql STABLE AS $$
  SELECT public.users_xml(ARRAY(SELECT "UserId" FROM public."TaskExecutor" WHERE "TaskId" = "taskId"))
$$;
CREATE OR REPLACE FUNCTION public."uf_GetTaskObservers"("taskId" integer) RETURNS text LANGUAGE sql STABLE AS $$
  SELECT public.users_xml(ARRAY(SELECT "UserId" FROM public."TaskParticipant" WHERE "TaskId" = "taskId"))
$$;
CREATE OR REPLACE FUNCTION public."uf_GetTaskCoordinators"("taskId" integer) RETURNS text LANGUAGE sql STABLE AS $$
  SELECT public.users_xml(ARRAY(SELECT c."UserId" FROM public."Coordinator" c JOIN public."Task" t ON t."Id" = c."TaskId"
                                WHERE c."TaskId" = "taskId" AND c."CoordinationListId" IS NOT DISTINCT FROM t."ActiveCoordinationListId"))
$$;
CREATE OR REPLACE FUNCTION public."uf_GetTaskExecutorGroupMembers"("taskId" integer) RETURNS text LANGUAGE sql STABLE AS $$
  SELECT public.users_xml(ARRAY(SELECT e."UserId" FROM public."ExecutorGroupExecutor" e JOIN public."Task" t ON t."ExecutorGroupId" = e."ExecutorGroupId"
                                WHERE t."Id" = "taskId"))
$$;
CREATE OR REPLACE FUNCTION public."uf_GetTaskExecutorGroupOperator"("taskId" integer) RETURNS text LANGUAGE sql STABLE AS $$
  SELECT public.users_xml(ARRAY(SELECT e."UserId" FROM public."ExecutorGroupExecutor" e JOIN public."Task" t ON t."ExecutorGroupId" = e."ExecutorGroupId"
                                WHERE t."Id" = "taskId" AND e."IsGroupOperator"))
$$;
-- <r><a Id=".." Name=".."/></r>
CREATE OR REPLACE FUNCTION public."uf_GetTaskAssets"("taskId" integer) RETURNS text LANGUAGE sql STABLE AS $$
  SELECT xmlelement(name r, (SELECT xmlagg(xmlelement(name a, xmlattributes(a."Id" AS "Id", COALESCE(a."Name", '') AS "Name")) ORDER BY a."Name")
                             FROM public."TaskAsset" ta JOIN public."Asset" a ON a."Id" = ta."AssetId" WHERE ta."TaskId" = "taskId"))::text
$$;
-- <r><c Id=".."><Language><Ru>..</Ru><En>..</En></Language></c></r>; "<r/>" when none
CREATE OR REPLACE FUNCTION public."uf_GetTaskCategories"("taskId" integer) RETURNS text LANGUAGE sql STABLE AS $$
  SELECT xmlelement(name r, (SELECT xmlagg(xmlelement(name c, xmlattributes(c."Id" AS "Id"),
                                           xmlelement(name "Language", (SELECT xmlagg(n) FROM unnest(xpath('/*/*', c."NameXml")) n))))
                             FROM public."TaskCategory" tc JOIN public."Category" c ON c."Id" = tc."CategoryId" WHERE tc."TaskId" = "taskId"))::text
$$;

CREATE OR REPLACE FUNCTION public."uf_GetTaskStatusTransitions"("taskId" integer)
RETURNS TABLE("FromStatusId" integer, "ToStatusId" integer, "FromStatusDate" timestamp, "ToStatusDate" timestamp) LANGUAGE sql STABLE AS $$
  SELECT l."OldStatusId", l."StatusId", l."OldStatusDate", l."Date" FROM public."TaskLifetime" l
  WHERE l."TaskId" = "taskId" AND l."StatusId" IS NOT NULL
$$;

-- manager: the user's own, or (DetectManagerRule 1) the first non-substitute manager up the company chain
CREATE OR REPLACE FUNCTION public."uf_GetUserManagerId"("userId" integer) RETURNS integer LANGUAGE sql STABLE AS $$
  SELECT CASE WHEN u."DetectManagerRule" = 1 THEN
    (SELECT m."UserId" FROM public."Company" c
       CROSS JOIN LATERAL unnest(array_append(ARRAY(SELECT p::integer FROM public."SDF_SplitString"(c."Path", '|') p), c."Id")) WITH ORDINALITY k(id, ord)
       JOIN public."CompanyManager" m ON m."CompanyId" = k.id AND NOT m."IsSubstitute" AND m."UserId" <> u."Id"
     WHERE c."Id" = u."CompanyId" ORDER BY (k.id = c."Id") DESC, k.ord DESC LIMIT 1)
    ELSE u."ManagerId" END
  FROM public."User" u WHERE u."Id" = "userId"
$$;

CREATE OR REPLACE FUNCTION public."uf_GetDbSize"() RETURNS text LANGUAGE sql STABLE AS $$
  SELECT pg_size_pretty(pg_database_size(current_database()))
$$;

-- assets of a service (ServiceAsset) and their sub-assets
CREATE OR REPLACE FUNCTION public."tf_TaskServiceAssets"("serviceId" integer) RETURNS TABLE("Id" integer) LANGUAGE sql STABLE AS $$
  SELECT DISTINCT a."Id" FROM public."ServiceAsset" sa JOIN public."Asset" a0 ON a0."Id" = sa."AssetId"
  JOIN public."Asset" a ON a."Id" = a0."Id" OR a."Path" LIKE a0."Path" || '%'
  WHERE sa."ServiceId" = "serviceId"
$$;

-- full-text search over tasks (name, description, comments; clients see public comments only).
-- search: 'word' & 'word', a trailing * in a word is a prefix.
CREATE OR REPLACE FUNCTION public."tf_ContainsFullTaskTable"(search text, "isNotClient" boolean) RETURNS TABLE("Id" integer) LANGUAGE plpgsql STABLE AS $$
DECLARE q tsquery;
BEGIN
  BEGIN
    q := to_tsquery('simple', replace(search, '*''', ''':*'));
  EXCEPTION WHEN others THEN
    q := plainto_tsquery('simple', search);
  END;
  RETURN QUERY
    SELECT t."Id" FROM public."Task" t
    WHERE to_tsvector('simple', COALESCE(t."Name", '') || ' ' || COALESCE(t."Description", '')) @@ q
    UNION
    SELECT l."TaskId" FROM public."TaskLifetime" l
    WHERE ("isNotClient" OR l."IsPublic") AND to_tsvector('simple', COALESCE(l."Comments", '')) @@ q;
END $$;

-- moves every reference to the deleted user onto the selected one (a row that would become a duplicate is dropped)
CREATE OR REPLACE FUNCTION public."up_MergeUsersInForeignTables"("deletedUserId" integer, "selectedUserId" integer) RETURNS integer LANGUAGE plpgsql AS $$
DECLARE fk record; r record; n integer := 0;
BEGIN
  FOR fk IN SELECT c.conrelid::regclass AS tbl, a.attname AS col FROM pg_constraint c
            JOIN pg_attribute a ON a.attrelid = c.conrelid AND a.attnum = c.conkey[1]
            WHERE c.contype = 'f' AND c.confrelid = 'public."User"'::regclass AND array_length(c.conkey, 1) = 1 LOOP
    FOR r IN EXECUTE format('SELECT ctid FROM %s WHERE %I = $1', fk.tbl, fk.col) USING "deletedUserId" LOOP
      BEGIN
        EXECUTE format('UPDATE %s SET %I = $1 WHERE ctid = $2', fk.tbl, fk.col) USING "selectedUserId", r.ctid;
      EXCEPTION WHEN unique_violation THEN
        EXECUTE format('DELETE FROM %s WHERE ctid = $1', fk.tbl) USING r.ctid;
      END;
      n := n + 1;
    END LOOP;
  END LOOP;
  RETURN n;
END $$;

-- the workflow of each task (TaskListItem), by the WorkflowDefinitionRule setting as WorkflowRule.GetWorkflowRules;
-- called by the agent as a stored procedure (CALL uf_GetTaskWorkflow(tasks, rule)).
CREATE OR REPLACE PROCEDURE public.uf_gettaskworkflow(tasks text, rule integer DEFAULT 0) LANGUAGE plpgsql AS $$
DECLARE setting text := COALESCE((SELECT "Value" FROM public."Settings" WHERE "Key" = 'WorkflowDefinitionRule' LIMIT 1), '');
BEGIN
  INSERT INTO public."TaskListItem" ("TaskId", "WorkflowId")
  SELECT t."Id", w."WorkflowId" FROM public."Task" t
  CROSS JOIN LATERAL (
    SELECT v."WorkflowId" FROM public."vw_WorkflowRuleView" v
    WHERE (setting NOT LIKE '%Service%' OR v."ServiceId" IS NULL OR v."ServiceId" = t."ServiceId")
      AND (setting NOT LIKE '%TaskType%' OR v."TaskTypeId" IS NULL OR v."TaskTypeId" = t."TypeId")
      AND (setting NOT LIKE '%AssetType%' OR v."AssetTypeId" IS NULL OR v."AssetTypeId" IN
           (SELECT a."TypeId" FROM public."TaskAsset" ta JOIN public."Asset" a ON a."Id" = ta."AssetId" WHERE ta."TaskId" = t."Id"))
      AND (setting NOT LIKE '%Category%' OR v."CategoryId" IS NULL OR v."CategoryId" IN
           (SELECT tc."CategoryId" FROM public."TaskCategory" tc WHERE tc."TaskId" = t."Id"))
    ORDER BY v."Weight" DESC,
      CASE WHEN v."ServiceId" = t."ServiceId" THEN 4 WHEN v."TaskTypeId" = t."TypeId" THEN 3
           WHEN v."AssetTypeId" IN (SELECT a."TypeId" FROM public."TaskAsset" ta JOIN public."Asset" a ON a."Id" = ta."AssetId" WHERE ta."TaskId" = t."Id") THEN 2
           ELSE 1 END DESC
    LIMIT 1) w
  WHERE t."Id" IN (SELECT p::integer FROM public."SDF_SplitString"(tasks, ',') p)
  ON CONFLICT ("TaskId") DO UPDATE SET "WorkflowId" = EXCLUDED."WorkflowId";
END $$;

-- views
CREATE OR REPLACE VIEW public."vw_ServiceUserSimplyView" AS
WITH p AS (
  SELECT sc."ServiceId", u."Id" AS "UserId" FROM public."ServiceCompany" sc JOIN public."User" u ON u."CompanyId" = sc."CompanyId"
  UNION SELECT su."ServiceId", su."UserId" FROM public."ServiceUser" su
  UNION SELECT seg."ServiceId", g."UserId" FROM public."ServiceExecutorGroup" seg
        JOIN (SELECT "ExecutorGroupId", "UserId" FROM public."ExecutorGroupExecutor"
              UNION SELECT "ExecutorGroupId", "UserId" FROM public."ExecutorGroupObserver") g ON g."ExecutorGroupId" = seg."ExecutorGroupId")
SELECT COALESCE(su."Id", 0) AS "Id", p."ServiceId", p."UserId", COALESCE(su."RoleId", u."RoleId") AS "RoleId", COALESCE(r."TypeId", 0) AS "RoleType",
       COALESCE(su."IsDeleted", false) AS "IsDeleted", u."Name" AS "UserName", u."IsArchive", u."CompanyId", s."IsArchive" AS "ServiceIsArchive"
FROM p JOIN public."User" u ON u."Id" = p."UserId" JOIN public."Service" s ON s."Id" = p."ServiceId"
LEFT JOIN public."ServiceUser" su ON su."ServiceId" = p."ServiceId" AND su."UserId" = p."UserId"
LEFT JOIN public."Role" r ON r."Id" = COALESCE(su."RoleId", u."RoleId");

CREATE OR REPLACE VIEW public."vw_AssetAdditionalFieldView" AS
SELECT a."Id" AS "AssetId", f."FieldId", a."TypeId", f."Value"
FROM public."Asset" a, XMLTABLE('//field' PASSING a."Data" COLUMNS "FieldId" integer PATH '@id', "Value" text PATH '.') f;

CREATE OR REPLACE VIEW public."vw_Category" AS
SELECT c."Id", c."ParentId", c."Path", c."NameXml", c."DescriptionXml" FROM public."Category" c;

-- one row per combination of a rule's services, task types, asset types and categories (a missing list gives NULL)
CREATE OR REPLACE VIEW public."vw_WorkflowRuleView" AS
SELECT row_number() OVER ()::integer AS "Id", wr."Weight", wr."Id" AS "WorkflowRuleId", wr."WorkflowId",
       s."ServiceId", tt."TaskTypeId", at."AssetTypeId", c."CategoryId"
FROM public."WorkflowRule" wr
LEFT JOIN public."WorkflowRuleService" s ON s."WorkflowRuleId" = wr."Id"
LEFT JOIN public."WorkflowRuleTaskType" tt ON tt."WorkflowRuleId" = wr."Id"
LEFT JOIN public."WorkflowRuleAssetType" at ON at."WorkflowRuleId" = wr."Id"
LEFT JOIN public."WorkflowRuleCategory" c ON c."WorkflowRuleId" = wr."Id";

CREATE OR REPLACE VIEW public."vw_ServiceLevelRuleView" AS
SELECT row_number() OVER ()::integer AS "Id", r."Weight", r."Id" AS "ServiceLevelRuleId", r."ServiceLevelId",
       s."ServiceId", tt."TaskTypeId", at."AssetTypeId", c."CategoryId", u."UserId", co."CompanyId"
FROM public."ServiceLevelRule" r
LEFT JOIN public."ServiceLevelRuleService" s ON s."ServiceLevelRuleId" = r."Id"
LEFT JOIN public."ServiceLevelRuleTaskType" tt ON tt."ServiceLevelRuleId" = r."Id"
LEFT JOIN public."ServiceLevelRuleAssetType" at ON at."ServiceLevelRuleId" = r."Id"
LEFT JOIN public."ServiceLevelRuleCategory" c ON c."ServiceLevelRuleId" = r."Id"
LEFT JOIN public."ServiceLevelRuleUser" u ON u."ServiceLevelRuleId" = r."Id"
LEFT JOIN public."ServiceLevelRuleCompany" co ON co."ServiceLevelRuleId" = r."Id";

-- ArchiveService updates Company, Service and Asset by unquoted (lower-case) names
CREATE OR REPLACE VIEW public.company AS SELECT * FROM public."Company";
CREATE OR REPLACE VIEW public.service AS SELECT * FROM public."Service";
CREATE OR REPLACE VIEW public.asset AS SELECT * FROM public."Asset";

-- tables and objects the code names in raw SQL outside the model
CREATE TABLE IF NOT EXISTS public."ElvetixLog" (
  "Id" integer GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY, "Timestamp" timestamp NOT NULL, "TypeId" smallint,
  "Message" text, "StackTrace" text, "InnerExceptionMessage" text, "UserId" integer, "IP" text, "CurrentUrl" text);
CREATE SEQUENCE IF NOT EXISTS public."TaskFile_Id_sec";

-- ServiceUser: one row per service and user
CREATE UNIQUE INDEX IF NOT EXISTS "UX_ServiceUser_ServiceId_UserId" ON public."ServiceUser" ("ServiceId", "UserId");

-- tasks are deleted by raw SQL (ServiceController, UserController): their files, coordination lists and coordinators go with them
DO $$
DECLARE c record;
BEGIN
  FOR c IN SELECT conrelid::regclass AS tbl, conname, pg_get_constraintdef(oid) AS def FROM pg_constraint
           WHERE contype = 'f' AND confrelid = 'public."Task"'::regclass AND confdeltype <> 'c'
             AND conrelid IN ('public."TaskFile"'::regclass, 'public."Coordinator"'::regclass, 'public."CoordinationList"'::regclass) LOOP
    EXECUTE format('ALTER TABLE %s DROP CONSTRAINT %I, ADD CONSTRAINT %I %s ON DELETE CASCADE', c.tbl, c.conname, c.conname, c.def);
  END LOOP;
END $$;

-- trees: ParentId + materialised Path "1|5|9|" (the row's own id last), Task's "1/5/9" (its readers split by '/'); Task and Service also keep RootId (id of the root row)
CREATE OR REPLACE FUNCTION public.tr_set_path() RETURNS trigger LANGUAGE plpgsql AS $$
DECLARE pp text; pr integer;
BEGIN
  IF NEW."ParentId" IS NULL THEN
    NEW."Path" := NEW."Id" || '|';
  ELSE
    EXECUTE format('SELECT "Path" FROM %I.%I WHERE "Id" = $1', TG_TABLE_SCHEMA, TG_TABLE_NAME) INTO pp USING NEW."ParentId";
    NEW."Path" := COALESCE(pp, NEW."ParentId" || '|') || NEW."Id" || '|';
  END IF;
  IF TG_TABLE_NAME = 'Task' THEN
    NEW."Path" := COALESCE(pp || '/', NEW."ParentId" || '/', '') || NEW."Id";
  END IF;
  IF TG_TABLE_NAME IN ('Task', 'Service') THEN
    IF NEW."ParentId" IS NOT NULL THEN EXECUTE format('SELECT "RootId" FROM %I.%I WHERE "Id" = $1', TG_TABLE_SCHEMA, TG_TABLE_NAME) INTO pr USING NEW."ParentId"; END IF;
    NEW."RootId" := COALESCE(NULLIF(pr, 0), NEW."ParentId", NEW."Id");
  END IF;
  RETURN NEW;
END $$;

CREATE OR REPLACE FUNCTION public.tr_children_path() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  IF NEW."Path" IS DISTINCT FROM OLD."Path" THEN
    EXECUTE format('UPDATE %I.%I SET "ParentId" = "ParentId" WHERE "ParentId" = $1', TG_TABLE_SCHEMA, TG_TABLE_NAME) USING NEW."Id";
  END IF;
  RETURN NULL;
END $$;

DO $$
DECLARE t text;
BEGIN
  FOR t IN SELECT c.table_name FROM information_schema.columns c JOIN information_schema.tables tb
             ON tb.table_schema = c.table_schema AND tb.table_name = c.table_name AND tb.table_type = 'BASE TABLE'
           WHERE c.table_schema = 'public' AND c.column_name = 'ParentId'
             AND EXISTS (SELECT 1 FROM information_schema.columns p WHERE p.table_schema = 'public' AND p.table_name = c.table_name AND p.column_name = 'Path')
  LOOP
    EXECUTE format('CREATE OR REPLACE TRIGGER tr_path BEFORE INSERT OR UPDATE OF "ParentId" ON public.%I FOR EACH ROW EXECUTE FUNCTION public.tr_set_path()', t);
    EXECUTE format('CREATE OR REPLACE TRIGGER tr_children_path AFTER UPDATE ON public.%I FOR EACH ROW EXECUTE FUNCTION public.tr_children_path()', t);
  END LOOP;
END $$;

-- assets: each new or changed asset leaves a copy in "AssetHistory" (AssetHistory.ivp/List/<assetId>)
CREATE OR REPLACE FUNCTION public.tr_asset_history() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  IF TG_OP = 'UPDATE' AND (OLD."TypeId", OLD."ParentId", OLD."Name", OLD."InventoryNumber", OLD."Comment", OLD."IsArchive", OLD."OwnerId", OLD."Data"::text)
     IS NOT DISTINCT FROM (NEW."TypeId", NEW."ParentId", NEW."Name", NEW."InventoryNumber", NEW."Comment", NEW."IsArchive", NEW."OwnerId", NEW."Data"::text) THEN
    RETURN NULL;
  END IF;
  INSERT INTO public."AssetHistory" ("AssetId", "TypeId", "ParentId", "Name", "InventoryNumber", "Comment", "IsArchive", "Created", "Changed",
                                     "LastSyncDate", "CreatorId", "EditorId", "OwnerId", "Data")
  VALUES (NEW."Id", NEW."TypeId", COALESCE(NEW."ParentId", 0), NEW."Name", NEW."InventoryNumber", NEW."Comment", NEW."IsArchive", NEW."Created",
          COALESCE(NEW."Changed", now()), NEW."LastSyncDate", NEW."CreatorId", NEW."EditorId", NEW."OwnerId", NEW."Data");
  RETURN NULL;
END $$;
CREATE OR REPLACE TRIGGER tr_asset_history AFTER INSERT OR UPDATE ON public."Asset" FOR EACH ROW EXECUTE FUNCTION public.tr_asset_history();
