using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Collections;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Scheduling;
using Renvolia.Scheduling.Core;
using Renvolia.Scheduling.OccurenceCalculator;
using Renvolia.Scheduling.TaskStore;
using Renvolia.Serialization.Json;
using Renvolia.Threading.Tasks;
using NodaTime;

namespace Renvolia.Scheduling
{
	/// <summary>
	/// Static helpers that compile ordinary delegates into job runners and precondition checks over
	/// a JsonObject state. They also run a parent job's due children and reschedule jobs.
	/// </summary>
	public static class SchedulerHelpers
	{
		#region MakeTask...

		/// <summary>Tente de convertir une delegate d'un type quelconque en une tache async, si tenant compte des argument §</summary>
		/// <param name="func"></param>
		/// <returns></returns>
		public static Func<JsonObject, CancellationToken, Task<JsonObject>> MakeTaskExecFunc(Delegate func)
		{
			// The delegate's MethodInfo and Target are both needed below, so a null delegate is
			// rejected before anything is built.
			Contract.NotNull(func, nameof(func));

			// sauvegarder les infos de la lambda
			var method = func.Method; // fonction
			var arguments = method.GetParameters();
			// Target is null for static methods. It is used only in the instance branch of the
			// call built further down.
			var target = func.Target; // SchedulerHelpers, ou l'instance si c'est une lambda d'une instance/closure

			// Map les propriétés de l'état
			var state = Expression.Parameter(typeof(JsonObject), "state");
			var ct = Expression.Parameter(typeof(CancellationToken), "ct");
			// The block runs its expressions in list order, so this cancellation check happens
			// before any state is read or the method is invoked.
			var varList = new List<Expression>
			{
				// cancel the task before if the token is canceled
				Expression.Call(ct, nameof(CancellationToken.ThrowIfCancellationRequested), Type.EmptyTypes)
			};

			// création des variables d'arguments pour l'appel de la méthode
			var variablesArgs = arguments.ToArray(prm => Expression.Variable(prm.ParameterType, $"_{prm.Name}"));

			// parcourir les arguments de la fonctions "async Task MyTask(int numberOfTasksToCreate, CancellationToken ct)"
			for (int i = 0; i < arguments.Length; i++)
			{
				// Support des arguments fixes
				if (arguments[i].Name == nameof(state) && arguments[i].ParameterType == typeof(JsonObject))
				{
					// The whole state is bound only when the parameter is both named "state" and
					// typed JsonObject. Any other JsonObject parameter is looked up under "args.".
					varList.Add(Expression.Assign(variablesArgs[i], state));
				}
				else if (arguments[i].ParameterType == typeof(CancellationToken))
				{
					// Any CancellationToken parameter gets the runner's token, whatever its name.
					// The check builder below also requires the name "ct".
					varList.Add(Expression.Assign(variablesArgs[i], ct));
				}
				else if (typeof(IList<Instant>).IsAssignableFrom(arguments[i].ParameterType))
				{
					// List missed ticks
					var expr = GetFieldFromState("state.missed", new List<Instant>(), state);
					// The default list is created once, here, and embedded as a constant in the
					// compiled runner.
					varList.Add(Expression.Assign(variablesArgs[i], expr));
				}
				else if (arguments[i].ParameterType == typeof(Instant))
				{
					// last ticks
					var expr = GetFieldFromState("task.last", default(Instant), state);
					varList.Add(Expression.Assign(variablesArgs[i], expr));
				}
				else if (arguments[i].ParameterType == typeof(ExecStatus))
				{
					// state.Status
					var expr = GetFieldFromState("state.status", ExecStatus.NotExecuted, state);
					varList.Add(Expression.Assign(variablesArgs[i], expr));
				}
				else
				{
					// on sélectionne le champ dans l'object json
					var expr = GetFieldFromState($"args.{arguments[i].Name}", arguments[i].ParameterType, state);
					varList.Add(Expression.Assign(variablesArgs[i], expr));
				}
			}

			// Method is undependant from the passed arguments
			Type taskArg = null;
			bool noReturn = false;
			bool untypedTask = false;
			MethodInfo handler;
			// Both handlers yield Task<JsonObject>, which gives the compiled lambda one signature
			// for every return shape.
			if (typeof(Task).IsAssignableFrom(method.ReturnType))
			{ // Task ou Task<>
				untypedTask = !method.ReturnType.IsGenericType;
				taskArg = untypedTask ? typeof(object) : method.ReturnType.GetGenericArguments()[0];
				handler = typeof(SchedulerHelpers).GetMethod(nameof(HandleAsyncResult));
				handler = handler.MakeGenericMethod(taskArg);
			}
			else
			{ // pas de Task
				taskArg = method.ReturnType;
				if (taskArg == typeof(void))
				{
					noReturn = true;
					// A void method has no value to pass on. Object lets a null constant stand as
					// the result, which the handler then stores as "state.result".
					taskArg = typeof(object); // null
				}

				handler = typeof(SchedulerHelpers).GetMethod(nameof(HandleSynchronousResult));
				handler = handler.MakeGenericMethod(taskArg);
			}

			// call - on passe les données des variables
			MethodCallExpression call = method.IsStatic
			 ? Expression.Call(method, variablesArgs) // statique : pas de target
			 : Expression.Call(Expression.Constant(target), method, variablesArgs);


			if (!noReturn)
			{ // traitement de la réponse + taskresult
				varList.Add(Expression.Call(handler, state, untypedTask ? Expression.Call(typeof(SchedulerHelpers).GetMethod(nameof(AsObjectTask), BindingFlags.NonPublic | BindingFlags.Static), call) : call, ct));
			}
			else
			{ // on exécute la méthode normalement
				// The void call runs as its own statement, and only afterwards is the handler
				// invoked.
				varList.Add(call);

				// puis on ne prend pas le résultat.
				varList.Add(Expression.Call(handler, state, Expression.Constant(null), ct));
			}

			// lambda
			var block = Expression.Block(variablesArgs, varList);
			// These must be the same ParameterExpression instances used in the body, or compiling
			// fails with unbound parameters.
			var lambda = Expression.Lambda<Func<JsonObject, CancellationToken, Task<JsonObject>>>(block, state, ct);

			// Compilation happens on every call of this method. The returned delegate can be kept
			// and reused for every run.
			return lambda.Compile(); // création de la méthode
		}

		/// <summary>Compile la méthode pour vérifier si la tache doit s'exécuter: Func&lt;State, ITaskStore, bool&gt;</summary>
		/// <param name="func">Méthode de vérification</param>
		/// <returns>Fonction de vérification si la tache doit s'exécuter</returns>
		public static Func<JsonObject, ITaskStore, CancellationToken, Task<bool>> MakeCheckRequirementsFunc(Delegate func)
		{
			// Only bool or Task<bool> is accepted. Anything else is rejected before any expression
			// is built.
			if (!AssertIsReturning<bool>(func))
			{
				throw new ArgumentException("func is not returning bool or Task<bool>");
			}

			var method = func.Method;
			var args = method.GetParameters();
			var target = func.Target;
			var state = Expression.Parameter(typeof(JsonObject), "state");
			var store = Expression.Parameter(typeof(ITaskStore), "store");
			var ct = Expression.Parameter(typeof(CancellationToken), "ct");
			var method_variables = new List<Expression>
			{
				// cancel the task before if the token is canceled
				Expression.Call(ct, nameof(CancellationToken.ThrowIfCancellationRequested), Type.EmptyTypes)
			};

			var vars = args.ToArray(prm => Expression.Variable(prm.ParameterType, $"_{prm.Name}"));

			// parcourir les arguments de la fonctions "async Task<bool> ShouldILiveOrDie(ITaskStore store, string customArg, DateTime nextExec, JsonObject state, CancellationToken ct)"
			for (int i = 0; i < args.Length; i++)
			{
				// The store test comes first, so any parameter whose type implements ITaskStore
				// receives the store, whatever its name.
				if (typeof(ITaskStore).IsAssignableFrom(args[i].ParameterType))
				{
					method_variables.Add(Expression.Assign(vars[i], store));
				}
				else if (args[i].Name == nameof(state) && typeof(JsonObject) == args[i].ParameterType)
				{ // json state
					method_variables.Add(Expression.Assign(vars[i], state));
				}
				else if (args[i].Name == nameof(ct) && typeof(CancellationToken) == args[i].ParameterType)
				{ // cancellation token
					method_variables.Add(Expression.Assign(vars[i], ct));
				}
				else
				{
					// on sélectionne le champ dans l'object json
					Expression expr = GetFieldFromState($"args.{args[i].Name}", args[i].ParameterType, state);
					method_variables.Add(Expression.Assign(vars[i], expr));
				}
			}

			// call - on transmet les variables (ITaskStore, JsonObject, etc...)
			MethodCallExpression call = method.IsStatic
			 ? Expression.Call(method, vars) // statique : pas de target
			 : Expression.Call(Expression.Constant(target), method, vars);

			// traitement de la réponse + taskresult
			if (typeof(Task).IsAssignableFrom(method.ReturnType))
			{ // on retourne directement le résultat
				// The call is the block's last expression, so its Task<bool> becomes the lambda's
				// return value.
				method_variables.Add(call);
			}
			else
			{ // on encapsule dans un TaskHelper
				// A plain bool is wrapped in a completed Task<bool> so both shapes share one
				// signature.
				method_variables.Add(Expression.Call(typeof(TaskHelpers), nameof(TaskHelpers.FromResult), new[] { typeof(bool) }, call));
			}

			// lambda
			var block = Expression.Block(vars, method_variables);
			var lambda = Expression.Lambda<Func<JsonObject, ITaskStore, CancellationToken, Task<bool>>>(block, state, store, ct);

			return lambda.Compile(); // création de la méthode
		}

		/// <summary>
		/// True for TResult itself or for a Task type whose first generic argument is TResult. For
		/// bool this means bool or Task&lt;bool&gt;, but not Task&lt;int&gt;.
		/// </summary>
		public static bool AssertIsReturning<TResult>(Delegate func)
		{
			Contract.NotNull(func, nameof(func));

			// qu'est ce qu'elle retourne ?
			if (func.Method.ReturnType == typeof(TResult))
			{ // bool
				return true;
			}

			var args = func.Method.ReturnType.GetGenericArguments();
			if (args.Length != 0 && args[0] == typeof(TResult) && typeof(Task).IsAssignableFrom(func.Method.ReturnType))
			{ // Task<bool>
				return true;
			}

			return false;
		}

		/// <summary>
		/// Resolves the generic instance method "Get" on the state by name when the expression is
		/// built. Expression.Call throws there if no match exists.
		/// </summary>
		private static Expression GetFieldFromState(string key, Type type, Expression state)
		{
			// récupère l'argument dans state :
			return Expression.Call(state, "Get", new[] { type }, Expression.Constant(key, typeof(string)));
		}

		private static T GetOrDefault<T>(JsonObject obj, string key, T defaultValue)
		{
			return obj.GetValue(key).As(defaultValue);
		}

		/// <summary>
		/// GetOrDefault is found by reflection with NonPublic|Static, so it must stay private and
		/// static.
		/// </summary>
		private static Expression GetFieldFromState<T>(string key, T defaultValue, Expression state)
		{
			// récupère l'argument dans state :
			return Expression.Call(typeof(SchedulerHelpers).GetMethod(nameof(GetOrDefault), BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(typeof(T)),
				state, Expression.Constant(key, typeof(string)), Expression.Constant(defaultValue, typeof(T)));
		}

		private static async Task<object> AsObjectTask(Task task)
		{
			await task.ConfigureAwait(false);
			return null;
		}

		#endregion

		/// <summary>
		/// A JsonObject result replaces the state. An ExecStatus goes to "state.status", a
		/// dictionary is spread over the state, and anything else lands in "state.result".
		/// HandleAsyncResult applies the same mapping and must be kept in step.
		/// </summary>
		public static Task<JsonObject> HandleSynchronousResult<TResult>(JsonObject state, TResult result, CancellationToken ct)
		{
			if (typeof(TResult) == typeof(JsonObject))
			{ // state
				// The incoming state is dropped; the returned object becomes the whole state.
				return Task.FromResult(result as JsonObject);
			}
			else if (typeof(TResult) == typeof(ExecStatus))
			{ // state.status
				state.Set("state.status", result);
			}
			else if (typeof(TResult) == typeof(Dictionary<string, object>))
			{ // variables
				// variables d'état
				foreach (KeyValuePair<string, object> ky in result as Dictionary<string, object>)
				{
					// Reserved keys count only with the expected value type. For example, "status"
					// holding a string is stored as "args.status".
					if (ky.Key == "status" && ky.Value is ExecStatus)
					{
						state.Set("state.status", ky.Value);
					}
					else if (ky.Key == "nextExec" && ky.Value is Instant)
					{
						state.Set("task.next", ky.Value);
					}
					else if (ky.Key == "occurence" && ky.Value is string)
					{
						state.Set("task.occurence", ky.Value);
					}
					else if (ky.Key == "occurenceCalculator" && ky.Value is CronTabOccurenceCalculator)
					{
						state.Set("task.occurenceCalculator", ky.Value);
					}
					else
					{
						state.Set($"args.{ky.Key}", ky.Value);
					}
				}
			}
			else
			{ // on transforme la réponse en Json
				state.Set("state.result", result);
			}

			return Task.FromResult(state);
		}

		public static Task<JsonObject> HandleAsyncResult<TResult>(JsonObject state, Task<TResult> task, CancellationToken ct)
		{
			// Passing ct here means that if the token is cancelled before the continuation starts,
			// the returned task is cancelled without running it.
			return task.ContinueWith(t =>
			{ // on transforme la réponse en Json
				if (t.IsCanceled)
				{
					throw new OperationCanceledException();
				}
				else if (t.IsFaulted)
				{
					var ex = t.Exception.Flatten();
					// The job's own exception is rethrown instead of an AggregateException, though
					// its stack trace restarts here.
					throw ex.InnerException;
				}
				else if (typeof(TResult) == typeof(JsonObject))
				{ // state
					return t.Result as JsonObject;
				}
				else if (typeof(TResult) == typeof(ExecStatus))
				{ // state.status
					state.Set("state.status", t.Result);
				}
				else if (typeof(TResult) == typeof(Dictionary<string, object>))
				{ // variables
					foreach (var ky in (t.Result as Dictionary<string, object>))
					{
						// variables d'état
						if (ky.Key == "status" && ky.Value is ExecStatus)
						{
							state.Set("state.status", ky.Value);
						}
						else if (ky.Key == "nextExec" && ky.Value is Instant)
						{
							state.Set("task.next", ky.Value);
						}
						else if (ky.Key == "occurence" && ky.Value is string)
						{
							state.Set("task.occurence", ky.Value);
						}
						else if (ky.Key == "occurenceCalculator" && ky.Value is CronTabOccurenceCalculator)
						{
							state.Set("task.occurenceCalculator", ky.Value);
						}
						else
						{
							state.Set($"args.{ky.Key}", ky.Value);
						}
					}
				}
				else
				{// on transforme la réponse en Json
					state.Set("state.result", t.Result);
				}

				return state;
			}, ct);
		}

		#region RunMetask

		/// <summary>Returns a function that checks if the task should not be runned because shortly not needed.</summary>
		/// <param name="data">JSON data of the execution state (current task and children results)</param>
		/// <param name="store">Task's store that might store child task's definitions and state</param>
		/// <param name="otherTaskId">Id of the child task to check</param>
		/// <param name="maxSeverity">Maximum severity allowed to this task</param>
		/// <param name="ct">Cancellation token of this task</param>
		public static async Task<bool> RunIfTaskHasRunBeforeMeAsync(JsonObject data, ITaskStore store, string otherTaskId, ExecStatus maxSeverity, CancellationToken ct)
		{
			// Réupérer l'état de l'autre tache
			Contract.NotNull(data, nameof(data));
			Contract.NotNull(store, nameof(store));

			ct.ThrowIfCancellationRequested();
			var otherState = await store.GetTaskMetadataAsync(otherTaskId, ct).ConfigureAwait(false);
			// A task that is not found shows up as metadata with null Properties rather than as a
			// null result.
			if (otherState.Properties == null)
			{
				return false; // si tache non trouvée, on ne l'execute pas (comportement normal d'un métatask)
			}

			// The other task must have run after this task's last run, with a status no worse than
			// maxSeverity in ExecStatus enum order.
			var state = new TaskMetadata(data);
			// Par rapport à l'état de la tache
			return otherState.ExecInstant > state.LastExec // execution postérieure
				&& otherState.ExecStatus <= maxSeverity; // avec la priorité requise (errorlevel). dans ce contexte, error level représente le rank.
															// (severity plus faible que error (ordre dans l'enum) , donc call value plus forte (reussite plus bas).
															// ça doit être envisagé comme code de retour : 0 reussit (strict), 1 = warning, 2 =  error, 3 = fatal :  on fait appel à la tache si la tache precedente est reussie, sinon on skip : 0, 1 (warning),
		}

		/// <summary>Configures or changes the scheduling of a task to a new occurrence value.</summary>
		/// <param name="jsonData">JSON data of the task</param>
		/// <param name="occurence">New schedule</param>
		/// <returns>The updated JSON data</returns>
		/// <remarks>The caller is responsible for re-storing the updated data.</remarks>
		public static JsonObject ChangeTaskScheduling(JsonObject jsonData, string occurence)
		{
			Contract.NotNull(jsonData, nameof(jsonData));
			var state = new TaskMetadata(jsonData);
			// The existing calculator's time zone is kept, so OccurenceCalculator must already be
			// set. The pattern is parsed before any field is written, so a bad pattern leaves the
			// state untouched.
			var calc = CronTabOccurenceCalculator.FromPatternSyntax(occurence, state.OccurenceCalculator.TimeZone);
			state.Occurence = occurence;
			state.OccurenceCalculator = calc;
			return state.Properties;
		}

		/// <summary>
		/// Configures or changes the scheduling of a task to a new occurrence value.
		/// </summary>
		/// <param name="data">Variables of the task generated by SchedulerHelpers.GetFormatedTask</param>
		/// <param name="occurence">New schedule</param>
		/// <param name="timeZone">(optional) Timezone in which the schedule should be interpreted. If null, UTC is used.</param>
		/// <remarks>The caller is responsible for re-storing the updated data.</remarks>
		public static Dictionary<string, object> ChangeTaskScheduling(Dictionary<string, object> data, string occurence, DateTimeZone timeZone = null)
		{
			// Parsing comes first, so a bad pattern throws before the dictionary is changed.
			CronTabOccurenceCalculator calc = CronTabOccurenceCalculator.FromPatternSyntax(occurence, timeZone);
			// These keys are the ones the result handlers map to "task.occurence" and
			// "task.occurenceCalculator" when a job returns this dictionary.
			data["occurence"] = occurence;
			data["occurenceCalculator"] = calc;
			return data;
		}

		/// <summary>
		/// Runs a MetaTask that runs tasks when they are due
		/// </summary>
		/// <param name="executeChildTask">Function that executes the given subtask</param>
		/// <param name="getChildTaskList">Function that returns the list of subtasks</param>
		/// <param name="storeResults">Action that stores back the updated state of subtasks</param>
		/// <param name="clock">Local clock used to calculate the next tick</param>
		/// <param name="state">JsonObject that represents the MetaTask's state and its variables</param>
		/// <param name="ct">CancellationToken</param>
		public static async Task<JsonObject> RunMetataskAsync(
			JsonObject state,
			Func<JsonObject, CancellationToken, Task<Dictionary<string, JsonObject>>> getChildTaskList,
			Func<JsonObject, CancellationToken, Task<JsonObject>> executeChildTask,
			Action<Dictionary<string, JsonObject>, CancellationToken> storeResults,
			IClock clock,
			CancellationToken ct)
		{
			Contract.NotNull(state, nameof(state));
			Contract.NotNull(getChildTaskList, nameof(getChildTaskList));
			Contract.NotNull(executeChildTask, nameof(executeChildTask));
			Contract.NotNull(clock, nameof(clock));

			ct.ThrowIfCancellationRequested();

			// Récupérer la liste des taches à exécuter
			Dictionary<string, JsonObject> subTasks = await getChildTaskList(state, ct).ConfigureAwait(false);

			// Pour toutes les taches arrivées à échéances
			var executingTasks = new List<Task<JsonObject>>();

			// Définition de la tolerence... pour éviter de rater une execution à 1h30'32 si la next execution est prévue à 1h30'30.
			var tolerence = state.Get<Duration>("task.tolerence");
			// One instant serves every child. For example, with next at 01:30:30 and a tolerance
			// of 5 s, the child is due from 01:30:25.
			var now = clock.GetCurrentInstant();
			foreach (var subTask in subTasks.Values)
			{
				// Si la tache est dans le futur proche, on la démarre immédiatement
				if (subTask.Get<Instant>("task.next") - tolerence <= now)
				{
					// On démarre la tache en parallèle
					var subtaskData = MergeJsonObjects(state, subTask);

					Task<JsonObject> run = Task.Run(
						async () =>
						{
							var result = await executeChildTask(subtaskData, ct).ConfigureAwait(false);
							// The duration is measured from the shared instant, so it includes
							// time spent waiting to start.
							result.Set("state.duration", clock.GetCurrentInstant() - now);
							return result;
						}, ct);
					executingTasks.Add(run);
				}
			}

			// On attend la fin de toutes les tasks !
			var tasks = await Task.WhenAll(executingTasks).ConfigureAwait(false);

			// tips: dictionnaires ne sont pas thread safe.
			foreach (var subTask in tasks.ToArray(data =>
			{
				// calcule la prochaine execution
				var newData = new JsonObject(data);
				var calc = data.Get<CronTabOccurenceCalculator>("task.occurenceCalculator");
				if (calc != null)
				{
					// The next run is computed from the current time, not from the previous
					// "task.next", so occurrences missed meanwhile are skipped.
					newData.Set("task.next", calc.GetNextValidDate(clock.GetCurrentInstant()));
				}

				return newData;
			}))
			{
				var taskId = subTask.Get<string>("task.id", true);
				// Remove then Add replaces the entry. A result whose id was not in the dictionary
				// is simply added.
				subTasks.Remove(taskId);
				subTasks.Add(taskId, subTask);
			}

			// Sauvegarde les states dans l'espace de stockage
			storeResults?.Invoke(subTasks, ct);

			// The parent state itself is returned unchanged; child results reach storage only
			// through storeResults.
			return state;
		}

		/// <summary>Merges to JsonObject (MetataskState and SubtaskState) only for the new Task
		/// The initial JsonObject (MetatakState) is inchanged.</summary>
		/// <param name="metataskState">The MetatakState used as default state</param>
		/// <param name="subtaskState">The SubtaskState used to update the state</param>
		/// <returns></returns>
		internal static JsonObject MergeJsonObjects(JsonObject metataskState, JsonObject subtaskState)
		{
			// Copy object
			var jsonMerged = new JsonObject(metataskState);

			foreach (var j in subtaskState)
			{
				// Update
				jsonMerged.Remove(j.Key);
				// Subtask keys override parent keys at the top level only. A nested object is
				// replaced whole, not merged.
				jsonMerged.Add(j.Key, j.Value);
			}

			return jsonMerged;
		}

		#endregion
	}
}
