/*
 * Runs the repository unit against the SQLite file named by the first argument. It builds the
 * schema, attaches a creation veto and a deletion log, seeds Ann and three reports, then prints
 * the results of get, edit, delete, find, list, paging, sorting and a standing filter. Most reads
 * go through a freshly opened repository, so they show stored rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RepositoryUnit;

namespace Example
{
	class Program
	{
		static string path;

		static void Main(string[] args)
		{
			path = args[0];
			new Entities(path).CreateSchema();
			var repository = Open();
			// A handler that returns true vetoes the create, so the empty-name employee below
			// prints "vetoed".
			repository.Creating += e => e.Name == "";
			repository.Deleted += e => Console.WriteLine("Deleted: " + e.Name);
			var ann = repository.Create(new Employee { Name = "Ann" });
			var bob = repository.Create(new Employee { Name = "Bob", Manager = ann });
			var cid = repository.Create(new Employee { Name = "Cid", Manager = ann });
			var dee = repository.Create(new Employee { Name = "Dee", Manager = ann });
			Console.WriteLine("Create with no name: " + (repository.Create(new Employee { Name = "" }) == null ? "vetoed" : "stored"));
			Console.WriteLine("Get: " + Describe(Open().Get(bob.Id)));
			// This detached copy carries Dee's key, and its manager is set by key alone, so Edit
			// stores "Dot" reporting to Bob without loading Bob.
			var copy = new Employee { Id = dee.Id, Name = "Dot" };
			copy.ManagerReference.EntityKey = bob.EntityKey;
			repository.Edit(copy);
			Console.WriteLine("Edited: " + Describe(Open().Get(dee.Id)));
			repository.Delete(cid.Id);
			Console.WriteLine("Find Bob: " + Describe(Open().Find(e => e.Name == "Bob")));
			Console.WriteLine("List: " + Names(Open().List()));

			var sorted = Open();
			// Sorting is kept as state on this repository and applies to its later List and
			// FindList calls.
			sorted.OrderBy(e => e.Name);
			// After Cid is deleted, the rows are Ann, Bob and Dot. Page 2 of size 2 holds only
			// Dot, with 3 rows over 2 pages, a previous page and no next page.
			var page = sorted.List(2, 2);
			Console.WriteLine("Page {0} of {1}, {2} rows, previous {3}, next {4}: {5}", page.PageIndex, page.TotalPages, page.TotalCount, page.HasPreviousPage, page.HasNextPage, Names(page));
			Console.WriteLine("With a manager: " + Names(sorted.FindList(e => e.Manager != null)) + "; first page of 1: " + Names(sorted.FindList(1, 1, e => e.Manager != null)));
			// Ann has no manager, so her null key sorts last when descending.
			sorted.OrderByDesc(e => e.Manager.Id);
			sorted.ThenByDesc(e => e.Name);
			Console.WriteLine("By manager, then name, descending: " + Names(sorted.List()));
			// The filter also applies to Get, so Ann is described as "none".
			sorted.WherePredicate = e => e.Name != "Ann";
			Console.WriteLine("Not Ann: " + Names(sorted.List()) + "; Get Ann: " + Describe(sorted.Get(ann.Id)));
		}

		static EntityRepositoryUnit<Employee, long> Open()
		{
			// Each call opens a new context, and including "Manager" lets Describe print manager
			// names.
			return new EntityRepositoryUnit<Employee, long>(new Entities(path), new[] { "Manager" });
		}

		static string Describe(Employee e)
		{
			return e == null ? "none" : e.Name + (e.Manager == null ? "" : " (manager " + e.Manager.Name + ")");
		}

		static string Names(IEnumerable<Employee> list)
		{
			return string.Join(", ", list.Select(e => e.Name));
		}
	}
}
