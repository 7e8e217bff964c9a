/*
 * Declares an exception type that carries no message or data of its own.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ModbusApp2
{
    public class ValidationException: Exception 
    {
        public ValidationException() : base()
        {

        }
    }
}
