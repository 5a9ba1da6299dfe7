/*
 * Declares the COM-visible interfaces a client navigates after connecting. A pipeline collects
 * commands or scripts and runs them, the run yields a list of result objects, and each object
 * exposes named properties as a single typed value, a nested object, or a list of values. Each
 * interface carries a fixed GUID that COM clients bind to.
 */
using System;
using System.Runtime.InteropServices;

namespace ComPowerShellAdapterLib
{
    [ComVisible(true)]
    [Guid("E5A00F4F-B3D7-4b1c-9FB6-4304236657D1")]
    public interface IComPowerShellCommand
    {
        void AddParameterWithoutValue(string name);
        void AddStringParameter(string name, string value);
        void AddGuidParameter(string name, Guid value);
        void AddIntegerParameter(string name, int value);
        void AddLongIntegerParameter(string name, long value);
        void AddBooleanParameter(string name, bool value);
        void AddNullParameter(string name);
        /// <summary>
        /// The array arrives as one string plus a separator character and is split on the .NET
        /// side.
        /// </summary>
        void AddStringArrayParameter(string name, string values, char separator);
    }

    [ComVisible(true)]
    [Guid("993A25F5-6337-4e30-8F64-73CDCAC9D232")]
    public interface IComPowerShellCommandResults
    {
        int Count { get; }
        IComPowerShellObject this[int index] { get; }
    }

    [ComVisible(true)]
    [Guid("25785A10-BF9C-4f57-8F17-DB5D1C172EE7")]
    public interface IComPowerShellObject
    {
        string Text { get; }
        bool HasProperty(string propertyName);
        bool IsArrayProperty(string propertyName);
        IComPowerShellProperty GetProperty(string propertyName);
        IComPowerShellPropertyList GetArrayProperty(string propertyName);
        IComPowerShellPropertyNameList GetPropertyNames();
    }

    [ComVisible(true)]
    [Guid("DF5E935A-0583-40fc-BB81-4F844A6CEF04")]
    public interface IComPowerShellPipeline
    {
        IComPowerShellCommand AddCommand(string commandText);
        void AddScript(string scriptText);
        /// <summary>
        /// Runs every command added so far as one pipeline, retrying transient errors before
        /// returning or throwing.
        /// </summary>
        IComPowerShellCommandResults Run();
    }

    [ComVisible(true)]
    [Guid("6AB16774-C31E-457F-B803-9C1FE000957C")]
    public interface IComPowerShellProperty
    {
        string TypeName { get; }
        string PropertyName { get; }
        string Text { get; }
        /// <summary>
        /// Each As accessor throws InvalidOperationException when the stored value is not of the
        /// requested type; apart from unsigned to signed integers, no conversion is attempted.
        /// </summary>
        string AsString { get; }
        Guid AsGuid { get; }
        int AsInteger { get; }
        long AsLongInteger { get; }
        bool AsBoolean { get; }
        IComPowerShellObject AsObject { get; }
    }

    [ComVisible(true)]
    [Guid("B3B955E7-4BCD-4041-87A2-FFE880788977")]
    public interface IComPowerShellPropertyList
    {
        int Count { get; }
        IComPowerShellProperty this[int index] { get; }
    }

    [ComVisible(true)]
    [Guid("01098057-F43A-492F-9E00-97B91D23B7DA")]
    public interface IComPowerShellPropertyNameList
    {
        int Count { get; }
        string this[int index] { get; }
    }
}
