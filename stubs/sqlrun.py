"""Stand-in for SQL Server's statement execution, shared by stubs/SQLCMD.EXE and stubs/sqlserver.py:
runs SQL text against the SQLite file that stands in for the server's database."""
import os
import sqlite3


def connect():
    """Opens the store named by STUB_SQL_DB; transactions are begun and ended by the caller."""
    return sqlite3.connect(os.environ['STUB_SQL_DB'], isolation_level=None)


def run(conn, sql):
    """Runs the statements of sql one by one and returns their row counts; the first that fails raises
    sqlite3.Error."""
    counts = []
    statement = ''
    for line in sql.splitlines(True):
        statement += line
        if sqlite3.complete_statement(statement):
            counts.append(conn.execute(statement).rowcount)
            statement = ''
    if statement.strip():
        counts.append(conn.execute(statement).rowcount)
    return counts
