/*
 * Carries the outcome of a card operation, either OK with data or ERROR with a message, and is
 * created only through the two factory methods.
 */
using System;

namespace TorteMex.ReaderServiceWebSocketClient
{
    public class Reply<TSuccess>
    {
        public ReplyStatus Status { get; }
        public string ErrorMessage { get; }
        public TSuccess Data { get; }

        private Reply(ReplyStatus status, string errorMessage, TSuccess data)
        {
            Status = status;
            ErrorMessage = errorMessage;
            Data = data;
        }

        /// <summary>
        /// Rejects null or empty messages, so an ERROR reply always has text to append after
        /// "ERROR;" in a command response.
        /// </summary>
        public static Reply<TSuccess> CreateError(string errorMessage)
        {
            if (string.IsNullOrEmpty(errorMessage))
            {
                throw new ArgumentException("Error message must be set for ERROR results.", nameof(errorMessage));
            }

            return new Reply<TSuccess>(ReplyStatus.ERROR, errorMessage, default);
        }

        public static Reply<TSuccess> CreateOk(TSuccess data)
        {
            return new Reply<TSuccess>(ReplyStatus.OK, default, data);
        }
    }
}
