/* Stand-in for the native SQLite.Interop library of System.Data.SQLite 1.0.111, which is served
   only for some machines: each *_interop entry point that the provider calls wraps its sqlite3_*
   twin in Debian's libsqlite3, and every plain sqlite3_* entry point resolves there directly. */
#include <sqlite3.h>
#include <string.h>

static const char *sized(const char *text, int *len)
{
	*len = text ? (int)strlen(text) : 0;
	return text;
}

static void last_rows_affected(sqlite3_context *context, int argc, sqlite3_value **argv)
{
	sqlite3_result_int(context, sqlite3_changes(sqlite3_context_db_handle(context)));
}

int sqlite3_open_interop(const char *name, const char *vfs, int flags, int extFuncs, sqlite3 **db)
{
	int rc = sqlite3_open_v2(name, db, flags, vfs);
	if (rc == SQLITE_OK)
		rc = sqlite3_create_function(*db, "last_rows_affected", 0, SQLITE_UTF8, 0, last_rows_affected, 0, 0);
	return rc;
}

int sqlite3_close_interop(sqlite3 *db)
{
	return sqlite3_close_v2(db);
}

int sqlite3_prepare_interop(sqlite3 *db, const char *sql, int bytes, sqlite3_stmt **stmt, const char **rest, int *restBytes)
{
	int rc = sqlite3_prepare_v2(db, sql, bytes, stmt, rest);
	*restBytes = bytes - (int)(*rest - sql);
	return rc;
}

int sqlite3_finalize_interop(sqlite3_stmt *stmt)
{
	return sqlite3_finalize(stmt);
}

int sqlite3_reset_interop(sqlite3_stmt *stmt)
{
	return sqlite3_reset(stmt);
}

int sqlite3_changes_interop(sqlite3 *db)
{
	return sqlite3_changes(db);
}

const char *sqlite3_errmsg_interop(sqlite3 *db, int *len)
{
	return sized(sqlite3_errmsg(db), len);
}

const char *sqlite3_column_name_interop(sqlite3_stmt *stmt, int i, int *len)
{
	return sized(sqlite3_column_name(stmt, i), len);
}

const char *sqlite3_column_decltype_interop(sqlite3_stmt *stmt, int i, int *len)
{
	return sized(sqlite3_column_decltype(stmt, i), len);
}

const char *sqlite3_column_text_interop(sqlite3_stmt *stmt, int i, int *len)
{
	return sized((const char *)sqlite3_column_text(stmt, i), len);
}

const char *sqlite3_bind_parameter_name_interop(sqlite3_stmt *stmt, int i, int *len)
{
	return sized(sqlite3_bind_parameter_name(stmt, i), len);
}
