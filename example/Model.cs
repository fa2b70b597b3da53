/*
 * Maps an employee table, where each row may point at a manager row, onto an Entity Framework
 * object context backed by a SQLite file. The context's static constructor registers a resource
 * lookup before any instance exists. CreateSchema runs a SQL script that builds the tables, and
 * Employees hands out the entity set that queries go through. Employee brackets each scalar setter
 * with change notifications so the context's tracking sees edits. It reaches its manager through
 * the relationship declared at assembly level.
 */
using System;
using System.Data.Metadata.Edm;
using System.Data.Objects;
using System.Data.Objects.DataClasses;
using System.IO;

[assembly: EdmSchema]
[assembly: EdmRelationship("Model", "EmployeeManager", "Employee", RelationshipMultiplicity.Many, typeof(Example.Employee), "Manager", RelationshipMultiplicity.ZeroOrOne, typeof(Example.Employee))]

namespace Example
{
	public class Entities : ObjectContext
	{
		/// <summary>
		/// A static constructor runs once, before the first instance is built, so the resource
		/// handler is already registered when the model metadata resources are read.
		/// </summary>
		static Entities()
		{
			SchemaResources.Register();
		}

		/// <summary>
		/// The path becomes the SQLite Data Source, and "Entities" must match the entity container
		/// named in the model metadata.
		/// </summary>
		public Entities(string path) : base("metadata=res://*/Model.csdl|res://*/Model.ssdl|res://*/Model.msl;provider=System.Data.SQLite;provider connection string='Data Source=" + path + "'", "Entities") { }

		public void CreateSchema()
		{
			// The script is read from the application's base directory, not the working directory,
			// and runs as one store command.
			ExecuteStoreCommand(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.sql")));
		}

		public ObjectSet<Employee> Employees
		{
			get { return CreateObjectSet<Employee>("Employees"); }
		}
	}

	[EdmEntityType(NamespaceName = "Model", Name = "Employee")]
	public class Employee : EntityObject
	{
		long id;
		string name;

		[EdmScalarProperty(EntityKeyProperty = true, IsNullable = false)]
		public long Id
		{
			get { return id; }
			set { ReportPropertyChanging("Id"); id = value; ReportPropertyChanged("Id"); }
		}

		[EdmScalarProperty(IsNullable = false)]
		public string Name
		{
			get { return name; }
			set { ReportPropertyChanging("Name"); name = value; ReportPropertyChanged("Name"); }
		}

		[EdmRelationshipNavigationProperty("Model", "EmployeeManager", "Manager")]
		public Employee Manager
		{
			// This reads null when the reference was never loaded, for example when a query had no
			// "Manager" include path.
			get { return ManagerReference.Value; }
			set { ManagerReference.Value = value; }
		}

		public EntityReference<Employee> ManagerReference
		{
			// The model, relationship and role names must match the assembly-level EdmRelationship
			// attribute, or no reference is found.
			get { return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<Employee>("Model.EmployeeManager", "Manager"); }
		}
	}
}
