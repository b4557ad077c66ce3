using System;
using System.Linq;

namespace Results
{
    /// <summary>
    /// This class is used as return type for methods that may fail or throw exceptions.
    /// </summary>
    /// <typeparam name="T">The type of the value that replaces the actual return type.</typeparam>
    public class MethodResult<T>
    {
        /// <summary>
        /// Every field has a public setter, so a result can change after construction;
        /// HasErrorAnyKind reads the current values each time.
        /// </summary>
        private T resultValue;
        private string errorMessage;
        private Exception exceptionError;

        /// <summary>
        /// Holds the result value of the method call.
        /// </summary>
        public T Value
        {
            get => resultValue;
            set => resultValue = value;
        }

        /// <summary>
        /// Holds an error message that resulted from the method call, or <c>null</c>, if the method succeeded.
        /// </summary>
        public string Error
        {
            get => errorMessage;
            set => errorMessage = value;
        }

        /// <summary>
        /// Holds the <see cref="Exception"/> that was thrown as a result of the method call,
        /// or <c>null</c> if the method succeeded.
        /// </summary>
        public Exception ExceptionError
        {
            get => exceptionError;
            set => exceptionError = value;
        }

        /// <summary>
        /// Returns whether this <see cref="MethodResult{T}"/> instance has an error.
        /// </summary>
        public bool HasErrorAnyKind => ExceptionError != null || Error != null;

        /// <summary>
        /// Initializes an instance with the specified exception.
        /// </summary>
        /// <param name="ex">The <see cref="Exception"/> that was thrown as a result of the method call.</param>
        /// <param name="val">A default return value.</param>
        public MethodResult(Exception ex, T val) : this(val)
        {
            ExceptionError = ex;
            // With a null exception both Error and ExceptionError stay null, so the result reads
            // as success despite this constructor.
            Error = ex?.Message;
        }

        /// <summary>
        /// Initializes an instance with the specified error message.
        /// </summary>
        /// <param name="errMsg">An error message that resulted from the method call.</param>
        /// <param name="val">A default return value.</param>
        public MethodResult(string errMsg, T val) : this(val)
        {
            // A null errMsg leaves the result counting as success.
            Error = errMsg;
        }

        /// <summary>
        /// Initializes an instance with the specified error message.
        /// </summary>
        /// <param name="errMsg">An error message that resulted from the method call.</param>
        public MethodResult(string errMsg)
        {
            // Value stays default(T); for MethodResult<bool>("failed"), Value is false.
            Error = errMsg;
        }

        /// <summary>
        /// Initializes an instance with the specified return value.
        /// </summary>
        /// <param name="val">The return value of the method call.</param>
        public MethodResult(T val)
        {
            // Error and ExceptionError stay null here, so HasErrorAnyKind is false.
            Value = val;
        }
    }
}
