/*
 * Reaches sqlite-net's PreparedSqlLiteInsertCommand through reflection, so one compiled insert
 * statement can be run many times with different values. The static constructor finds that type in
 * the assembly defining SQLiteCommand and caches its public instance constructor, its
 * ExecuteNonQuery and its public Dispose. Each instance then builds one such command for a
 * connection and SQL text and forwards calls to it. An instance reuses one argument array across
 * calls, so concurrent use must be serialized, as DataCommand does by locking the wrapper.
 */
using System;
using System.Reflection;
using SQLite;

namespace Dorveren.MobileX.Common
{
    public class PreparedInsertCommandWrapper : IDisposable
    {
        private string _commandText;
        private static ConstructorInfo _prepCmdCtor;
        private static MethodInfo _prepCmdExecuteNonQuery;
        private static MethodInfo _prepCmdDispose;

        static PreparedInsertCommandWrapper()
        {
            System.Reflection.TypeInfo typeInfoSQLiteCommand = typeof(SQLiteCommand).GetTypeInfo();
            if (typeInfoSQLiteCommand != null)
            {
                Assembly assembly = typeInfoSQLiteCommand.Assembly;
                if (assembly != null)
                {
                    Type type = assembly.GetType("SQLite.PreparedSqlLiteInsertCommand");
                    if (type != null)
                    {
                        TypeInfo typeInfo = type.GetTypeInfo();
                        foreach (ConstructorInfo ctor in typeInfo.DeclaredConstructors)
                        {
                            // When several constructors match, the last one enumerated is kept; it
                            // is invoked with a connection and the SQL text.
                            if (ctor.IsConstructor && ctor.IsPublic && !ctor.IsStatic)
                                _prepCmdCtor = ctor;
                        }

                        foreach (MethodInfo mInfo in type.GetRuntimeMethods())
                        {
                            // Matched by name alone and at any visibility, since GetRuntimeMethods
                            // also returns non-public methods.
                            if (mInfo.Name == "ExecuteNonQuery")
                                _prepCmdExecuteNonQuery = mInfo;

                            if (mInfo.Name == "Dispose" && mInfo.IsPublic)
                                _prepCmdDispose = mInfo;
                        }
                    }
                }
            }
        }

        private object _theCmd;
        private object[] _executeNonQueryArgs = new object[1];

        public PreparedInsertCommandWrapper(SQLiteConnection connection, string commandText)
        {
            _commandText = commandText;

            _theCmd = _prepCmdCtor.Invoke(new Object[] { connection, commandText });
        }

        public string CommandText
        {
            get { return _commandText; }
        }

        public int ExecuteNonQuery(Object[] source)
        {
            // Wrapping source as the single element makes it the method's one array argument
            // instead of spreading its values across parameters.
            _executeNonQueryArgs[0] = source;
            return (int)_prepCmdExecuteNonQuery.Invoke(_theCmd, _executeNonQueryArgs);
        }

        public void Dispose()
        {
            object[] args = new object[0];
            _prepCmdDispose.Invoke(_theCmd, args);
        }
    }
}
