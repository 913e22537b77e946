/*
 * Manages the questionnaires used to rate completed tasks and collects the ratings. Editing
 * actions require the editsettings role. On save, BeforeSubmit reads questions and answers from
 * the form keys q{qid}, aq{qid}_a{aid}, mq{qid}_a{aid} and dq{qid}. It rejects duplicate marks
 * within a question or any text over 500 characters, and deletes stored items that were not posted
 * back. Questionnaire decrypts a token holding a task id and a questionnaire id and shows the
 * rating popup. SaveForm stores the chosen answers once per task and queues e-mail notifications
 * when a chosen answer scores below the minimal mark.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Dynamic.Core;
using AlraNix.Common;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Notifications;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;

namespace AlraNix.Mvc.Controllers
{
    /// <summary>
    /// Контроллер анкет на оценку завершенной заявки
    /// </summary>
    [Security]
    public class QuestionnaireController : EntityListController<Questionnaire, AlraNixDataContext>
    {
        protected override void EntityLoaded(AlraNixDataContext dc, Questionnaire entity)
        {
            //подключаем скрипт для textarea
            RegisterScript(new[] { "jquery.elastic.js" });
            RegisterStylesheet(new[] { "questionnaire/questionnaire.css" });

            //движок предпросмотра во вьюхе не работает с IE8 в serverMode, т.к. iframe открывается по указанному src. нужно пользовать только javascript, а это сложнее
            ViewData["NoCompatibleIE8"] = true;
            //список расширений
            ViewData["extensions"] = dc.Extensions.Where(e => e.System == false).ToArray();

            // A new questionnaire with no questions gets one placeholder question holding one
            // default answer, both with Id 1, so the form has something to start from.
            if (entity.Id == 0 && entity.QuestionnaireQuestions.Count < 1)
            {
                var question = new QuestionnaireQuestion { Id = 1 };
                var answer = new QuestionnaireAnswer { Id = 1, IsDefault = true };

                question.QuestionnaireAnswers.Add(answer);
                entity.QuestionnaireQuestions.Add(question);
            }
        }

        /// <summary>
        /// Список анкет в фильтре
        /// </summary>
        [AllowedRole("editsettings")]
        public override void List()
        {
            using (var dc = new AlraNixDataContext())
            {
                //список расширений
                ViewData["extensions"] = dc.Extensions.Where(e => e.System == false).ToArray();
            }
            base.List();
        }

        /// <summary>
        /// Карточка анкеты
        /// </summary>
        /// <param name="entityid">Идентификатор записи</param>
        [AllowedRole("editsettings")]
        public override void View(string entityid)
        {
            base.View(entityid);
        }

        /// <summary>
        /// Форма добавления анкеты
        /// </summary>
        [AllowedRole("editsettings")]
        public override void Create()
        {
            base.Create();
        }

        /// <summary>
        /// Сохранить изменения
        /// </summary>
        [AllowedRole("editsettings")]
        public override void Save()
        {
            base.Save();
        }

        /// <summary>
        /// Удалить анкету
        /// </summary>
        [AllowedRole("editsettings")]
        public override void Delete()
        {
            base.Delete();
        }

        [AllowedRole("editsettings")]
        protected override void BeforeSubmit(AlraNixDataContext dc, Questionnaire entity)
        {
            // On create, every posted question and answer becomes a new object, even if its posted
            // id matches one already in the collection.
            bool isCreate = entity.Id == 0;
            var hasEqualMark = false;
            var answerIsLong = false;
            var exist = new List<QuestionAnswer>();

            entity.Name = XSSHelper.ClearXXS(entity.Name);
            entity.NameXml = entity.Name.SetCurrentLanguageText(entity.NameXml);

            // Every form key starting with "q" is read as a question key; the rest of the key must
            // parse as an integer, so "q5" gives 5, and anything else makes Convert.ToInt32 throw.
            foreach (string questionKey in Request.Form.Keys.Where(k => k.StartsWith("q")))
            {
                int qid = Convert.ToInt32(questionKey.Replace("q", ""));
                // An existing question is reused only when editing and only if its id is already
                // in the entity's collection; otherwise a new, unattached question is built and is
                // added after its answers are read.
                QuestionnaireQuestion question = isCreate || entity.QuestionnaireQuestions.All(q => q.Id != qid) ? new QuestionnaireQuestion() : entity.QuestionnaireQuestions.First(q => q.Id == qid);
                question.Question = RequestHelper.QueryForm(Request, questionKey);
                question.QuestionXml = question.Question.SetCurrentLanguageText(question.QuestionXml);
                var marks = new List<int>();

                // Prefix "aq{qid}_" matches only this question's answers, e.g. aq1_ does not
                // match aq12_a3.
                foreach (var answerKey in Request.Form.Keys.Where(a => a.StartsWith(string.Format("aq{0}_", qid))))
                {
                    // For the key aq3_a7, Split('_')[1] is "a7", and removing "a" leaves answer id
                    // 7.
                    int aid = Convert.ToInt32(answerKey.Split('_')[1].Replace("a", ""));
                    QuestionnaireAnswer answer = isCreate || question.QuestionnaireAnswers.All(q => q.Id != aid) ? new QuestionnaireAnswer() : question.QuestionnaireAnswers.First(q => q.Id == aid);

                    answer.Answer = RequestHelper.QueryForm(Request, answerKey);
                    answer.AnswerXml = answer.Answer.SetCurrentLanguageText(answer.AnswerXml);
                    // dq{qid} holds the id of the question's default answer, so only the answer
                    // whose id matches it is flagged as default and the others are cleared.
                    answer.IsDefault = RequestHelper.QueryForm(Request, string.Format("dq{0}", qid)) == aid.ToString(CultureInfo.InvariantCulture);
                    // The mark comes from the matching mq{qid}_a{aid} field; a non-numeric value
                    // makes Convert.ToInt32 throw.
                    answer.Mark = Convert.ToInt32(RequestHelper.QueryForm(Request, string.Format("mq{0}_a{1}", qid, aid)));


                    // The length checks only set a flag; the exception is raised after every
                    // question has been processed.
                    if (!answerIsLong && answer.Answer.Length > 500)
                    {
                        answerIsLong = true;
                    }

                    // New answers are attached to the question; reused ones are recorded in exist
                    // as (question, answer) pairs so the cleanup below keeps them.
                    if (answer.Id == 0)
                    {
                        question.QuestionnaireAnswers.Add(answer);
                    }
                    else
                    {
                        exist.Add(new QuestionAnswer { QuestionId = qid, AnswerId = aid });
                    }

                    marks.Add(answer.Mark);
                }

                // Marks are compared only within one question: marks 1, 2, 2 set the flag, while
                // the same mark on two different questions does not.
                if (!hasEqualMark && marks.GroupBy(x => x).Any(x => x.Count() > 1))
                    hasEqualMark = true;

                if (!answerIsLong && question.Question.Length > 500)
                {
                    answerIsLong = true;
                }

                // A reused question that has no reused answers still gets an entry in exist
                // without an answer id, so the question survives cleanup while its stored answers
                // are removed.
                if (question.Id == 0)
                {
                    entity.QuestionnaireQuestions.Add(question);
                }
                else if (exist.All(x => x.QuestionId != question.Id))
                {
                    exist.Add(new QuestionAnswer { QuestionId = question.Id });
                }
            }

            // Validation runs after the loop, so the entity has already been changed in memory;
            // throwing here skips the removals and the SubmitChanges below.
            if (hasEqualMark)
                throw new ArgumentException(ResourceHelper.GeneralResource("Questionnaire.SameMark"));

            if (answerIsLong)
                throw new ArgumentException(ResourceHelper.GeneralResource("Questionnaire.ToLong"));

            //очистка неиспользуемых ответов или вопросов
            var existQuestionIds = exist.Select(s => s.QuestionId).ToList();
            // Answers of this questionnaire are loaded first and then filtered in memory against
            // exist; any pair that was not posted is removed. For a new questionnaire (Id 0) the
            // query matches nothing.
            dc.QuestionnaireAnswers.RemoveRange(
                dc.QuestionnaireAnswers.Where(a => a.QuestionnaireQuestion.Questionnaire.Id == entity.Id && entity.Id != 0).ToList()
                    .Where(a => !exist.Any(s => s.QuestionId == a.QuestionId && s.AnswerId == a.Id))
                );
            
            // Questions of this questionnaire whose ids never appeared in exist are removed; the
            // entity.Id != 0 condition keeps this from deleting anything on create.
            dc.QuestionnaireQuestions.RemoveRange(
                dc.QuestionnaireQuestions.Where(q => !existQuestionIds.Contains(q.Id) && q.Questionnaire.Id == entity.Id && entity.Id != 0)
            );

            // SubmitChanges runs here, so the removals and the edited questions are written from
            // within BeforeSubmit.
            dc.SubmitChanges();
        }

        /// <summary>
        /// Вывод формы оценки завершенной заявки
        /// </summary>
        public void Questionnaire(string enc)
        {
            if (string.IsNullOrEmpty(enc))
            {
                throw new AlraNixWebException(404);
            }

            // The decrypted token is split on '|' and each part is parsed as an integer: keys[0]
            // is the task and keys[1] the questionnaire, so "12|3" means task 12 and questionnaire
            // 3.
            var keys = FormatHelper.DecodeRsa(enc).Split('|').Select(x => Convert.ToInt32(x)).ToArray();
            using (var dc = new AlraNixDataContext())
            {
                var task = dc.Tasks.FirstOrDefault(x => x.Id == keys[0]);
                var anketa = dc.Questionnaires.FirstOrDefault(x => x.Id == keys[1]);
                if (task == null || anketa == null)
                {
                    throw new AlraNixWebException(404);
                }

                ViewData["taskid"] = task.Id;
                ViewData["entity"] = anketa;

                var error = (string)null;

                // Errors don't stop rendering: the view still gets the task id and the
                // questionnaire plus an error text. Only the task's creator may rate, and the
                // already-evaluated check runs only when the creator check has passed.
                if (task.Creator.Id != Identity.Id)
                {
                    error = ResourceHelper.GeneralResource("Questionnaire.UserNotIssuer");
                }

                if (string.IsNullOrEmpty(error) && task.TaskQuestionnaireAnswers.Any())
                {
                    error = ResourceHelper.GeneralResource("Questionnaire.AlreadyEvaluated");
                }

                if (!string.IsNullOrEmpty(error))
                {
                    ViewData["error"] = error;
                }

                RegisterStylesheet(new[] { "questionnaire/questionnaireevaluation.css" });
                LayoutPath = "~/views/layouts/popup.haml";
                TemplatePath = "~/views/questionnaire/questionnaire.haml";
                RenderView();
            }
        }

        /// <summary>
        /// Сохраняет ответы на форму
        /// </summary>
        public void SaveForm()
        {
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                int tid;
                // TryParse leaves tid at 0 for a missing or non-numeric id, which gets the same
                // 404 as an unknown task.
                int.TryParse(RequestHelper.QueryForm(Request, "id"), out tid);

                if (tid == 0)
                {
                    throw new AlraNixWebException(404);
                }

                var task = dc.Tasks.FirstOrDefault(x => x.Id == tid);
                // The rules shown by Questionnaire are enforced again here, but a failure becomes
                // a 404 instead of a message: only the creator may rate, and only once per task.
                if (task == null || task.Creator.Id != Identity.Id || task.TaskQuestionnaireAnswers.Any())
                {
                    throw new AlraNixWebException(404);
                }


                // Every request key starting with "a" is read as a chosen answer whose value is
                // the answer id; the key name itself is not parsed.
                var taskQuestionnaireAnswers = RequestHelper.AllKeys(Request).Where(k => k.StartsWith("a")).Select(answerIdName => new TaskQuestionnaireAnswer
                {
                    TaskId = tid,
                    AnswerId = Convert.ToInt32(RequestHelper.QueryForm(Request, answerIdName))
                }).ToList();

                dc.TaskQuestionnaireAnswers.AddRange(taskQuestionnaireAnswers);
                // The answers are saved before the low-mark check, so the rating is already stored
                // if anything in the notification step throws.
                dc.SubmitChanges();

                // Notifications go out if at least one chosen answer has a mark below its
                // questionnaire's MinimalMark; for example, a MinimalMark of 3 with chosen marks 4
                // and 2 triggers them.
                if (taskQuestionnaireAnswers.Any(x => dc.QuestionnaireAnswers.Any(s => s.Id == x.AnswerId && s.Mark < s.QuestionnaireQuestion.Questionnaire.MinimalMark)))
                {
                    var answerId = taskQuestionnaireAnswers.Select(s => s.AnswerId).First();
                    // Recipients come from the questionnaire of the first chosen answer; its
                    // Emails text is split on commas and semicolons, and each part is trimmed and
                    // lower-cased.
                    var emails = dc.QuestionnaireAnswers.FirstOrDefault(s => s.Id == answerId).QuestionnaireQuestion.Questionnaire.Emails.Split(',', ';').Select(x => x.Trim().ToLower());

                    foreach (var email in emails)
                    {
                        var notification = new NotificationLowQuestionnaireMark(dc, email, tid, taskQuestionnaireAnswers.First().QuestionnaireAnswer.QuestionnaireQuestion.Questionnaire.Id);

                        // A Notification row is queued only when subject, recipient and body are
                        // all non-empty; any other recipient is skipped without an error.
                        if (!string.IsNullOrEmpty(notification.Subject) && !string.IsNullOrEmpty(notification.Recipient) && !string.IsNullOrEmpty(notification.Body))
                        {
                            var notice = new Notification
                            {
                                Body = notification.Body,
                                InsertDate = DateTime.Now,
                                IsSms = false,
                                Recipient = notification.Recipient,
                                Subject = notification.Subject,
                                TaskId = tid
                            };

                            dc.Notifications.Add(notice);
                        }
                    }

                    // The queued notifications are saved in a second SubmitChanges, which runs
                    // only when the low-mark branch was taken.
                    dc.SubmitChanges();
                }
                
                // Both outcomes of the low-mark check end by rendering the confirmation template
                // in the popup layout.
                LayoutPath = "~/views/layouts/popup.haml";
                TemplatePath = "~/views/questionnaire/questionnairesaved.haml";
                RegisterStylesheet(new[] { "questionnaire/questionnaireevaluation.css" });
                RenderView();
            }
        }
    }
}
