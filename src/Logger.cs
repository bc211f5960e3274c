/*
 * Wraps Unity's Debug output, adding a timestamp and a per-type tag; instances come from
 * GetLogger, while the shared static EnableLog switch and filter list decide whether any instance
 * writes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class Logger
{
    private Type type;
    private Logger(Type type)
    {
        this.type = type;
    }

    public static bool EnableLog = true;

    /// <summary>
    /// While empty, every type logs; once it has entries, only loggers whose type is listed pass.
    /// </summary>
    private static List<Type> filterList = new List<Type>();
    public static Logger GetLogger(Type type)
    {
        return new Logger(type);
    }

    private bool filter()
    {
        // A logger with no type skips the list check.
        if (this.type == null || filterList.Count == 0)
        {
            return true;
        }
        if (filterList.Contains(this.type))
        {
            return true;
        }
        return false;
    }

    private string getTime()
    {
        return DateTime.Now.ToString("HH:mm:ss ");
    }

    public void Log(object message)
    {
        Log(message, null);
    }

    public void Log(object message, UnityEngine.Object context)
    {
        if (EnableLog && this.filter())
            Debug.Log(this.getTime() + "<" + this.type + ".cs>" + message, context);
    }

    public void LogWarning(object message, UnityEngine.Object context)
    {
        if (EnableLog && this.filter())
            Debug.LogWarning(this.getTime() + "<" + this.type + ".cs>" + message, context);
    }

    public void LogException(Exception exception)
    {
        // Exceptions go out as warnings, through the same checks.
        LogWarning(exception, null);
    }
}
