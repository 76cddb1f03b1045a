/*
 * Two small data types: an obsolete event-args class holding a camera and a supported flag, and an
 * immutable validation message with factory methods for the error, warning and info severities.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrisaFen.Rendering.Nature
{
    [Obsolete("Add a NatureRendererSettings component to the camera and edit the 'Supported' field.")]
    public class CameraSupportedEventArgs
    {
        public Camera Camera;

        public bool IsSupported { get; set; }

        /// <summary>
        /// IsSupported starts true, so a handler only has to change it to reject a camera.
        /// </summary>
        public CameraSupportedEventArgs(Camera camera)
        {
            Camera = camera;
            IsSupported = true;
        }
    }

    public struct ValidationMessage
    {
        public readonly ValidationMessageType Type;
        public readonly string Message;

        /// <summary>
        /// A non-null context adds its ToString in parentheses after the message. A null context,
        /// or a destroyed Unity object (which compares equal to null through Unity's operator),
        /// adds nothing.
        /// </summary>
        public static ValidationMessage Error(string message, Object context = null)
            => new ValidationMessage(ValidationMessageType.Error, message + (context != null ? $" ({context})" : ""));
        public static ValidationMessage Warning(string message, Object context = null)
            => new ValidationMessage(ValidationMessageType.Warning, message + (context != null ? $" ({context})" : ""));
        public static ValidationMessage Info(string message, Object context = null)
            => new ValidationMessage(ValidationMessageType.Info, message + (context != null ? $" ({context})" : ""));

        public ValidationMessage(ValidationMessageType type, string message)
        {
            Type = type;
            Message = message;
        }
    }
}
