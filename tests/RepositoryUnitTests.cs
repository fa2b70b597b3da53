/*
 * xUnit tests for the repository unit and its paginated list. xUnit builds a new class instance
 * per test, so each test gets a fresh temporary SQLite file whose schema the constructor creates.
 * Seed stores Ann, plus Bob and Cid reporting to her, through one repository, and the checks read
 * through separately opened repositories. Several tests pin current behaviour: only the last
 * Creating handler's result counts, an edited copy with no reference clears the stored manager,
 * and ThenBy before any primary sort throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using RepositoryUnit;
using Xunit;

public class RepositoryUnitTests
{
	/// <summary>
	/// GetTempFileName leaves an empty file, which SQLite opens as an empty database.
	/// </summary>
	readonly string path = Path.GetTempFileName();

	public RepositoryUnitTests()
	{
		new Entities(path).CreateSchema();
	}

	EntityRepositoryUnit<Employee, long> Open(params string[] includePaths)
	{
		return new EntityRepositoryUnit<Employee, long>(new Entities(path), includePaths);
	}

	Employee[] Seed()
	{
		var repository = Open();
		var ann = repository.Create(new Employee { Name = "Ann" });
		// Ann is already saved, so Bob's and Cid's rows store her key as their manager.
		return new[] { ann, repository.Create(new Employee { Name = "Bob", Manager = ann }), repository.Create(new Employee { Name = "Cid", Manager = ann }) };
	}

	static string[] Names(IEnumerable<Employee> list)
	{
		return list.Select(e => e.Name).ToArray();
	}

	[Fact]
	public void CreateStoresTheRowUnlessCreatingVetoes()
	{
		var repository = Open();
		repository.Creating += e => e.Name == "";
		Assert.True(repository.Create(new Employee { Name = "Ann" }).Id > 0);
		Assert.Null(repository.Create(new Employee { Name = "" }));
		Assert.Equal(new[] { "Ann" }, Names(Open().List()));
	}

	[Fact]
	public void GetReturnsTheRowWithThatId()
	{
		var staff = Seed();
		Assert.Equal("Bob", Open().Get(staff[1].Id).Name);
	}

	[Fact]
	public void EditStoresTheScalarsAndReferenceOfADetachedCopy()
	{
		var staff = Seed();
		var copy = new Employee { Id = staff[2].Id, Name = "Cy" };
		copy.ManagerReference.EntityKey = staff[1].EntityKey;
		Assert.Same(copy, Open().Edit(copy));
		var stored = Open("Manager").Get(staff[2].Id);
		Assert.Equal("Cy", stored.Name);
		Assert.Equal("Bob", stored.Manager.Name);
	}

	[Fact]
	public void DeleteRemovesTheRowThenRaisesDeleted()
	{
		var staff = Seed();
		var repository = Open();
		string deleted = null;
		// The handler checks through a separate repository that the row is already gone when
		// Deleted fires.
		repository.Deleted += e => deleted = Open().Get(e.Id) == null ? e.Name : "still stored";
		repository.Delete(staff[2].Id);
		Assert.Equal("Cid", deleted);
	}

	[Fact]
	public void FindReturnsTheFirstMatch()
	{
		Seed();
		Assert.Equal("Bob", Open().Find(e => e.Name == "Bob").Name);
	}

	[Fact]
	public void ListReturnsEveryRow()
	{
		Seed();
		Assert.Equal(new[] { "Ann", "Bob", "Cid" }, Names(Open().List()));
	}

	[Fact]
	public void ListReturnsOnePageOfTheSortedRows()
	{
		Seed();
		var repository = Open();
		repository.OrderBy(e => e.Name);
		// Three rows at 2 per page: page 2 holds only Cid, and the page count is ceil(3/2) = 2.
		var page = repository.List(2, 2);
		Assert.Equal(new[] { "Cid" }, Names(page));
		Assert.Equal(new[] { 2, 3, 2 }, new[] { page.PageIndex, page.TotalCount, page.TotalPages });
		Assert.True(page.HasPreviousPage);
		Assert.False(page.HasNextPage);
	}

	[Fact]
	public void FindListReturnsTheMatchesWholeOrPaged()
	{
		Seed();
		var repository = Open();
		repository.OrderByDesc(e => e.Name);
		Assert.Equal(new[] { "Cid", "Bob" }, Names(repository.FindList(e => e.Manager != null)));
		// Sorted by descending name, the matches are Cid and Bob. Page 2 at size 1 is Bob, while
		// TotalCount still counts both matches.
		var page = repository.FindList(2, 1, e => e.Manager != null);
		Assert.Equal(new[] { "Bob" }, Names(page));
		Assert.Equal(2, page.TotalCount);
	}

	[Fact]
	public void SortingAppliesThePrimaryThenTheSecondaryKeys()
	{
		Seed();
		var repository = Open();
		// Ann's null manager key sorts first. Bob and Cid share Ann's key, so the descending name
		// breaks the tie: Cid before Bob.
		repository.OrderBy(e => e.Manager.Id);
		repository.ThenByDesc(e => e.Name);
		Assert.Equal(new[] { "Ann", "Cid", "Bob" }, Names(repository.List()));
		repository.OrderByDesc(e => e.Manager.Id);
		repository.ThenBy(e => e.Name);
		Assert.Equal(new[] { "Bob", "Cid", "Ann" }, Names(repository.List()));
	}

	[Fact]
	public void WherePredicateFiltersEveryQuery()
	{
		var staff = Seed();
		var repository = Open();
		repository.WherePredicate = e => e.Name != "Bob";
		Assert.Equal(new[] { "Ann", "Cid" }, Names(repository.List()));
		Assert.Equal(new[] { "Cid" }, Names(repository.FindList(e => e.Manager != null)));
		Assert.Null(repository.Find(e => e.Name == "Bob"));
		// Get applies the predicate as well, so the hidden row reads as null.
		Assert.Null(repository.Get(staff[1].Id));
	}

	[Fact]
	public void IncludePathsLoadTheNamedReferences()
	{
		var staff = Seed();
		Assert.Equal("Ann", Open("Manager").Get(staff[1].Id).Manager.Name);
		// Without the include path, the manager is not loaded and reads null.
		Assert.Null(Open().Get(staff[1].Id).Manager);
	}


	[Fact]
	public void PaginatedListCountsPagesFromOneAndRoundsTheirNumberUp()
	{
		// Row counts 0, 10 and 11 at size 10 give 1, 1 and 2 pages, so an empty source still
		// reports one page.
		Assert.Equal(new[] { 1, 1, 2 }, new[] { 0, 10, 11 }.Select(n => new PaginatedList<int>(Enumerable.Range(1, n).AsQueryable(), 1, 10).TotalPages));
		var rows = Enumerable.Range(1, 30).AsQueryable();
		// A null page index is treated as page 1.
		var first = new PaginatedList<int>(rows, null, 10);
		var middle = new PaginatedList<int>(rows, 2, 10);
		var last = new PaginatedList<int>(rows, 3, 10);
		Assert.Equal(new[] { 1, 1, 21 }, new[] { first.PageIndex, first[0], last[0] });
		Assert.Equal(new[] { false, true, true }, new[] { first.HasPreviousPage, middle.HasPreviousPage, last.HasPreviousPage });
		Assert.Equal(new[] { true, true, false }, new[] { first.HasNextPage, middle.HasNextPage, last.HasNextPage });
		// A page size of zero throws when the page count is divided out.
		Assert.Throws<DivideByZeroException>(() => new PaginatedList<int>(rows, 1, 0));
	}

	[Fact]
	public void OnlyTheLastCreatingHandlerCounts()
	{
		var repository = Open();
		// A multicast delegate returns only its last handler's value, so false lets Ann through.
		// Adding a later true vetoes Bob.
		repository.Creating += e => true;
		repository.Creating += e => false;
		Assert.NotNull(repository.Create(new Employee { Name = "Ann" }));
		repository.Creating += e => true;
		Assert.Null(repository.Create(new Employee { Name = "Bob" }));
		Assert.Equal(new[] { "Ann" }, Names(Open().List()));
	}

	[Fact]
	public void EditingVetoLeavesTheStoredRow()
	{
		var staff = Seed();
		var repository = Open();
		// The handler receives the stored row and the incoming copy, and returning true leaves
		// both the name and the manager unchanged.
		repository.Editing += (original, changed) => original.Name == "Bob" && changed.Name == "Bo";
		Assert.Null(repository.Edit(new Employee { Id = staff[1].Id, Name = "Bo" }));
		var stored = Open("Manager").Get(staff[1].Id);
		Assert.Equal("Bob", stored.Name);
		Assert.Equal("Ann", stored.Manager.Name);
	}

	[Fact]
	public void EditOfACopyWithoutAReferenceClearsTheStoredOne()
	{
		var staff = Seed();
		// The copy's ManagerReference has no key, so storing it removes Bob's manager.
		Open().Edit(new Employee { Id = staff[1].Id, Name = "Bob" });
		Assert.Null(Open("Manager").Get(staff[1].Id).Manager);
	}

	[Fact]
	public void DeleteAndEditOfARowHiddenByWherePredicateLeaveIt()
	{
		var staff = Seed();
		var repository = Open();
		var raised = false;
		repository.Deleted += e => raised = true;
		repository.WherePredicate = e => e.Name != "Bob";
		// The filter hides Bob, so Delete does nothing and raises no event, and Edit returns null.
		repository.Delete(staff[1].Id);
		Assert.Null(repository.Edit(new Employee { Id = staff[1].Id, Name = "Bo" }));
		Assert.False(raised);
		Assert.Equal("Bob", Open().Get(staff[1].Id).Name);
	}

	[Fact]
	public void NewPrimarySortDropsThenByKeysThatNeedOneBefore()
	{
		Seed();
		var repository = Open();
		// With no primary sort set, ThenBy throws.
		Assert.Throws<NullReferenceException>(() => repository.ThenBy(e => e.Name));
		repository.OrderByDesc(e => e.Manager.Id);
		repository.ThenBy(e => e.Name);
		// If the earlier ThenBy on name survived, the result would be Ann, Bob, Cid. The result
		// below shows that the new primary sort dropped it.
		repository.OrderBy(e => e.Manager.Id);
		repository.ThenByDesc(e => e.Name);
		Assert.Equal(new[] { "Ann", "Cid", "Bob" }, Names(repository.List()));
	}
}
