/*
 * Generic create, read, update and delete access to one entity set of an Entity Framework
 * ObjectContext, with filtering, sorting, paging and veto events. At construction the repository
 * finds its entity set name by reflection. Each read goes through Query: an Entity SQL root query,
 * then include paths and WherePredicate in BuildQuery, then an optional filter, then the sort
 * order recorded by earlier OrderBy/ThenBy calls. That sort state is shared by every later query
 * until it is replaced. PaginatedList counts and slices the resulting query, and Edit copies
 * reference keys through EntityHelper before scalar values are applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Objects.DataClasses;
using System.Linq.Expressions;
using System.Data.Objects;
using System.Reflection;
using System.Collections;

namespace RepositoryUnit {

	/// <summary>
	/// Besides CRUD, the sorting methods and WherePredicate change state that applies to all later
	/// reads on the same instance.
	/// </summary>
	public interface IRepositoryUnit<T, TId>
	{
		T Create(T objectToCreate);
		void Delete(TId id);
		T Edit(T objectToUpdate);
		T Get(TId id);
		T Find(Expression<Func<T, bool>> predicate);
		IEnumerable<T> List();
		PaginatedList<T> List(int? page, int pageSize);
		PaginatedList<T> FindList(int? page, int pageSize, Expression<Func<T, bool>> predicate);
		IEnumerable<T> FindList(Expression<Func<T, bool>> predicate);
		void OrderBy<TKey>(Expression<Func<T, TKey>> key); 
		void ThenBy<TKey>(Expression<Func<T, TKey>> key);
		void OrderByDesc<TKey>(Expression<Func<T, TKey>> key);
		void ThenByDesc<TKey>(Expression<Func<T, TKey>> key);
		Expression<Func<T, bool>> WherePredicate { get; set; }
		event Action<T> Deleted;
		event Func<T, bool> Creating;
		event Func<T, T, bool> Editing;
	}
	
	public class PaginatedList<T> : List<T>
	{
		public int PageIndex { get; private set; }
		public int PageSize { get; private set; }
		public int TotalCount { get; private set; }
		public int TotalPages { get; private set; }

		/// <summary>
		/// A null pageIndex means page 1, so pages are numbered from 1. pageSize must be non-zero,
		/// because it is used as a divisor.
		/// </summary>
		public PaginatedList(IQueryable<T> source, int? pageIndex, int pageSize)
		{
			PageIndex = pageIndex ?? 1;
			PageSize = pageSize;
			TotalCount = source.Count();
			// Rounds up with integer division, e.g. 25 rows at size 10 gives 24/10+1 = 3 pages.
			// With 0 rows, -1/10 truncates to 0, so TotalPages is 1.
			TotalPages = (TotalCount - 1)/ PageSize + 1;

			// For page 3 at size 10, this skips 20 rows and takes the next 10; this runs a second
			// query after the count.
			this.AddRange(source.Skip((PageIndex - 1) * PageSize).Take(PageSize));
		}

		public bool HasPreviousPage
		{
			get { return (PageIndex > 1); }
		}

		public bool HasNextPage
		{
			get { return (PageIndex < TotalPages); }
		}


	}

	public class EntityRepositoryUnit<T, TId> : IRepositoryUnit<T, TId> where T : EntityObject
	{
		/// <summary>
		/// Sort state for ApplySorting. The key types are stored separately because the generic
		/// TKey is gone once OrderBy returns.
		/// </summary>
		Type orderByType;
		Expression orderByExpression = null;
		bool orderByDesc;
		/// <summary>
		/// These lists stay null until OrderBy or OrderByDesc creates them.
		/// </summary>
		List<Type> thenByType;
		List<Expression> thenByExpression;
		List<bool> thenByDesc;
		
		public event Action<T> Deleted;
		public event Func<T, bool> Creating;
		public event Func<T, T, bool> Editing;

		protected ObjectContext ObjectContext { get; private set; }
		protected string EntitySetName { get; private set; }

		protected string[] IncludePaths { get; private set; }

		public Expression<Func<T, bool>> WherePredicate { get; set; }

		public EntityRepositoryUnit(ObjectContext context) : this(context, null) { }

		public EntityRepositoryUnit(ObjectContext context, string[] includePaths)
		{
			ObjectContext = context;
			IncludePaths = includePaths;
			FetchEntitySetName();
		}

		private void FetchEntitySetName()
		{
			// Single throws unless exactly one property of the context is generic and assignable
			// to IQueryable<T>; that property's name is used as the entity set name in Entity SQL.
			var p = ObjectContext.GetType().GetProperties().Single(a => a.PropertyType.IsGenericType && typeof(IQueryable<>).MakeGenericType(typeof(T)).IsAssignableFrom(a.PropertyType));
			EntitySetName = p.Name;
		}

		protected IQueryable<T> BuildQuery(ObjectQuery<T> q)
		{
			// Include is available only on ObjectQuery, so include paths are added before Where
			// turns the query into a plain IQueryable.
			if (IncludePaths != null)
				foreach (string path in IncludePaths)
					q = q.Include(path);

			if (WherePredicate != null)
				return q.Where(WherePredicate);
			return q;
		}

		/// <summary>
		/// Applies the sorting defined by OrderBy, OrderByDesc, ThenBy and 
		/// ThenByDesc methods.
		/// These are only applied on the entity set if there is some OrderBy operation defined,
		/// otherwise the query is left as is.
		/// </summary>
		protected IQueryable<T> ApplySorting(IQueryable<T> q)
		{
			if (orderByExpression != null)
			{
				// Builds a call to Queryable.OrderBy or OrderByDescending by name, with the stored
				// key type as the second generic argument. Each ThenBy call then wraps the
				// previous call expression.
				MethodCallExpression callExp = Expression.Call(typeof(Queryable), orderByDesc ? "OrderByDescending" : "OrderBy", new Type[] { q.ElementType, orderByType }, q.Expression, orderByExpression);
				for (int i = 0; i < thenByExpression.Count; i++)
				{
					callExp = Expression.Call(typeof(Queryable), thenByDesc[i] ? "ThenByDescending" : "ThenBy", new Type[] { q.ElementType, thenByType[i] }, callExp, thenByExpression[i]);
				}
				return q.Provider.CreateQuery(callExp) as IQueryable<T>;
			}
			return q;
		}

		protected IQueryable<T> Query()
		{
			return Query(null);
		}
		protected IQueryable<T> Query(Expression<Func<T, bool>> predicate)
		{
			var entitiesQry = string.Format("[{0}]", EntitySetName);
			var entityQuery = ObjectContext.CreateQuery<T>(entitiesQry);

			var entities = BuildQuery(entityQuery);
			if (predicate != null)
				entities = entities.Where(predicate);
			// Sorting comes after filtering, so Find and the paged lists see sorted, filtered
			// rows.
			entities = ApplySorting(entities);

			return entities;
		}

		public T Create(T objectToCreate)
		{
			// Returning true from Creating cancels the insert and returns null. With several
			// handlers attached, only the last handler's return value counts.
			if (OnCreating(objectToCreate))
				return null;
			
			ObjectContext.AddObject(EntitySetName, objectToCreate);
			ObjectContext.SaveChanges();
			return objectToCreate;
		}

		public void Delete(TId id)
		{
			// The lookup goes through BuildQuery, so a WherePredicate can hide the record; a missing
			// or hidden record is left alone and raises no event.
			var obj = Get(id);
			if (obj == null)
				return;
			// The delete is saved before Deleted fires, so handlers see an entity that is already
			// removed.
			ObjectContext.DeleteObject(obj);
			ObjectContext.SaveChanges();
			OnDeleted(obj);

		}

		public T Edit(T objectToUpdate)
		{
			// Requires a public property named Id whose boxed value can be unboxed as TId;
			// otherwise the lookup or the cast throws.
			var p = objectToUpdate.GetType().GetProperty("Id");
			var id = p.GetValue(objectToUpdate, null);

			var original = Get((TId)id);

			// Returns null when the record is missing or hidden, or a handler vetoes, leaving the
			// stored record untouched.
			if (original == null || OnEditing(original, objectToUpdate))
				return null;

			// Reference ends are copied onto the tracked original first; ApplyPropertyChanges then
			// copies its scalar values from objectToUpdate.
			EntityHelper.ApplyReferencePropertyChanges(ObjectContext, original, objectToUpdate);
			ObjectContext.ApplyPropertyChanges(this.EntitySetName, objectToUpdate);

			ObjectContext.SaveChanges();

			return objectToUpdate;
		}

		public T Get(TId id)
		{
			// The id is passed as an Entity SQL parameter rather than being formatted into the
			// text.
			var entityQry = string.Format("SELECT VALUE x FROM [{0}] as x WHERE x.Id = @Id", EntitySetName);

			var q = ObjectContext.CreateQuery<T>(entityQry, new ObjectParameter("Id", id));
			
			return BuildQuery(q).FirstOrDefault();
		}

		public T Find(Expression<Func<T, bool>> predicate)
		{
			// Because sorting was applied first, this returns the first match in the current sort
			// order.
			return Query().FirstOrDefault(predicate);
		}

		public IEnumerable<T> List()
		{
			return Query().ToList();
		}

		public PaginatedList<T> List(int? page, int pageSize)
		{
			return new PaginatedList<T>(Query(), page, pageSize);
		}

		protected virtual void OnDeleted(T o) 
		{
			if (Deleted != null)
				Deleted(o);
		}

		protected virtual bool OnCreating(T o)
		{
			if (Creating != null)
				return Creating(o);
			return false;
		}

		protected virtual bool OnEditing(T original, T objectToUpdate)
		{
			if (Editing != null)
				return Editing(original, objectToUpdate);
			return false;
		}

		public PaginatedList<T> FindList(int? page, int pageSize, Expression<Func<T, bool>> predicate)
		{
			return new PaginatedList<T>(Query(predicate), page, pageSize);
		}

		public IEnumerable<T> FindList(Expression<Func<T, bool>> predicate)
		{
			return Query(predicate).ToList();
		}

		public void OrderBy<TKey>(Expression<Func<T, TKey>> key)
		{
			// Starting a new primary sort discards any ThenBy keys recorded earlier.
			orderByType = key.Body.Type;
			orderByExpression = key;
			orderByDesc = false;
			thenByType = new List<Type>();
			thenByExpression = new List<Expression>();
			thenByDesc = new List<bool>();
		}
		
		public void OrderByDesc<TKey>(Expression<Func<T, TKey>> key)
		{
			orderByType = key.Body.Type;
			orderByExpression = key;
			orderByDesc = true;
			thenByType = new List<Type>();
			thenByExpression = new List<Expression>();
			thenByDesc = new List<bool>();
		}

		public void ThenBy<TKey>(Expression<Func<T, TKey>> key)
		{
			// Calling this before OrderBy or OrderByDesc throws, because the lists are still null.
			thenByType.Add(key.Body.Type);
			thenByExpression.Add(key);
			thenByDesc.Add(false);
		}

		public void ThenByDesc<TKey>(Expression<Func<T, TKey>> key)
		{
			thenByType.Add(key.Body.Type);
			thenByExpression.Add(key);
			thenByDesc.Add(true);
		}
	}

	public static class EntityHelper
	{
		public static void ApplyReferencePropertyChanges(this ObjectContext context, IEntityWithRelationships oldEntity, IEntityWithRelationships newEntity)
		{
			// Only single-valued ends (EntityReference) are handled; collection ends are skipped.
			foreach (var related in oldEntity.RelationshipManager.GetAllRelatedEnds())
			{
				var oldRef = related as EntityReference;

				if (oldRef != null)
				{
					// The matching end on the new entity is found by the same relationship and
					// target role names.
					var newRef = newEntity.RelationshipManager.GetRelatedEnd(oldRef.RelationshipName, oldRef.TargetRoleName) as EntityReference;
					
					// This is the part that actually applies the change by forcing the 
					// underlying database field to be set.
					oldRef.EntityKey = newRef.EntityKey;
				}
			}
		}
	}
}
