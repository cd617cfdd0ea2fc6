/*
 * Declares the log entry kinds and verbosity levels used by Log. The upper-case and E-prefixed
 * aliases reuse the first names' values, so levels order None < Normal < Debug < DeepDebug.
 */
using System;

// This file is to deploy on all project.
namespace SELNELIXFramework
{
    // 項目
    public enum LogTypes
    {
        Enter,
        Error,
        Information,
        Exception,
        Exit,
        FUNCIN = Enter,
        ELogTypeIN = Enter,
        FUNCOUT = Exit,
        ELogTypeOUT = Exit,
        PROCESS = Information,
        ELogTypeNOTICE = Information,
        /// <summary>
        /// With no initializer, this takes the previous member's value plus one: Information (2)
        /// plus 1 gives 3, the same value as Exception.
        /// </summary>
        ELogTypeNONE,
    }

    // レベル
    public enum LogLevels
    {
        None,
        Normal,
        Debug,
        DeepDebug,
        ELevelINFO = Normal,
        DEBUG = Debug,
        TRACE = DeepDebug,
    }
}
