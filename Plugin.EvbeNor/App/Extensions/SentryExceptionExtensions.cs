/*
 * Lets code in this namespace call AddSentryTag on any Exception by passing each call unchanged to
 * the global SentryExceptionExtensions.AddSentryTag.
 */
using System;

namespace Plugin.EvbeNor.App.Extensions
{
    public static class SentryExceptionExtensions
    {
        /// <summary>
        /// Добавляет тег Sentry к исключению.
        /// </summary>
        public static void AddSentryTag(this Exception exception, string name, string value)
        {
            global::SentryExceptionExtensions.AddSentryTag(exception, name, value);
        }
    }
}
