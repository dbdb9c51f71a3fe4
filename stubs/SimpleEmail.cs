// Stands in for the AWS SDK for .NET v1 (Amazon.SimpleEmail) and Amazon SES: each message sent is
// delivered as one file in StubStore's folder mailbox/.
using System;
using System.Collections.Generic;
using System.IO;
using Amazon.SimpleEmail.Model;

namespace Amazon.SimpleEmail
{
    public class AmazonSimpleEmailServiceClient : IDisposable
    {
        /// <summary>
        /// The credentials are ignored; the SDK client signs each request with them.
        /// </summary>
        public AmazonSimpleEmailServiceClient(string awsAccessKeyId, string awsSecretAccessKey)
        {
        }

        public SendEmailResponse SendEmail(SendEmailRequest request)
        {
            // Nothing is sent, and neither sender nor recipients are checked, though SES rejects a
            // sender that is not verified. Each message becomes a file named by the UTC time and a
            // random id.
            string messageId = DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff") + "-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(Path.Combine(StubStore.Folder("mailbox"), messageId + ".eml"),
                "From: " + request.Source + "\r\n" +
                "To: " + string.Join(", ", request.Destination.ToAddresses) + "\r\n" +
                "Subject: " + request.Message.Subject.Data + "\r\n\r\n" +
                request.Message.Body.Text.Data);
            return new SendEmailResponse();
        }

        public void Dispose()
        {
        }
    }
}

namespace Amazon.SimpleEmail.Model
{
    public class Destination
    {
        public List<string> ToAddresses { get; set; } = new List<string>();
    }

    public class Content
    {
        public Content(string data)
        {
            Data = data;
        }

        public string Data { get; }
    }

    public class Body
    {
        public Body(Content text)
        {
            Text = text;
        }

        public Content Text { get; }
    }

    public class Message
    {
        public Message(Content subject, Body body)
        {
            Subject = subject;
            Body = body;
        }

        public Content Subject { get; }
        public Body Body { get; }
    }

    public class SendEmailRequest
    {
        public string Source { get; private set; }
        public Destination Destination { get; private set; }
        public Message Message { get; private set; }

        public SendEmailRequest WithSource(string source)
        {
            Source = source;
            return this;
        }

        public SendEmailRequest WithDestination(Destination destination)
        {
            Destination = destination;
            return this;
        }

        public SendEmailRequest WithMessage(Message message)
        {
            Message = message;
            return this;
        }
    }

    public class SendEmailResponse
    {
    }
}
