// Host glue, not part of the library: Mono's System.Data.Entity ships without its embedded schema
// resources, so a missing one is looked up in the EntityFramework package's assembly, which holds
// the same resources under the same names.
using System;
using System.Reflection;

static class SchemaResources
{
	public static void Register()
	{
		AppDomain.CurrentDomain.ResourceResolve += (sender, args) => Assembly.Load("EntityFramework, Version=6.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
	}
}
