using System;

namespace JalvaRel.Processing
{
    /// <summary>
    /// Shared by every device poll in the process, so changing the timeout affects all pending and
    /// later requests at once.
    /// </summary>
    public static class ChangeTrackerConstants
    {
        /// <summary>
        /// Получает или задает таймаут ответа, который будет интервал, в течение которого необходимо получить ответ или что попытка устройства будет считаться безуспешной.
        /// </summary>
        /// <value>The timeout ответа.</value>
        public static TimeSpan Timeout
        {
            // Defaults to 10 seconds; the setter accepts any value, including zero or negative
            // spans, without checking.
            get => timeout;
            set => timeout = value;
        }
        /// <summary>
        /// Получает или задает таймаут запроса, который будет интервал, в течение которого необходимо получить ответ или что попытка устройства будет считаться безуспешной.
        /// </summary>
        /// <value>The timeout запроса.</value>
        private static TimeSpan timeout = TimeSpan.FromSeconds(10);
    }
}
