using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Nordetra.Data
{
    public enum XHaPolicy
    {
        None,
        All
    }

    public class RabbitMQUrlBuilder
    {
        public string ConnectionUrl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Host { get; set; }
        public XHaPolicy XHaPolicy { get; set; }

        public RabbitMQUrlBuilder()
        {
        }

        public RabbitMQUrlBuilder(string connectionUrl)
        {
            this.parse(connectionUrl);
        }

        private void parse(string connectionUrl)
        {
            var urlRegex = new Regex(@"^rabbitmq://((?<Username>[^:]+):(?<Password>[^@]+)@)?(?<Host>[^/?]+)(\?(x-ha-policy=(?<HaPolicy>[^&/]*)))?$");

            this.ConnectionUrl = connectionUrl;

            var match = urlRegex.Match(connectionUrl);

            if (match.Success)
            {
                if (match.Groups["Username"] != null && !String.IsNullOrWhiteSpace(match.Groups["Username"].Value))
                {
                    this.Username = match.Groups["Username"].Value;
                }

                if (match.Groups["Password"] != null && !String.IsNullOrWhiteSpace(match.Groups["Password"].Value))
                {
                    this.Password = match.Groups["Password"].Value;
                }

                if (match.Groups["HaPolicy"] != null && !String.IsNullOrWhiteSpace(match.Groups["HaPolicy"].Value))
                {
                    var policy = match.Groups["HaPolicy"].Value;

                    // The comparison is case-sensitive, so "ALL" is rejected, while an empty
                    // "x-ha-policy=" skips this block and leaves the policy at None.
                    if (String.Compare(policy, "all", StringComparison.InvariantCulture) != 0)
                    {
                        throw new ArgumentException("x-ha-policy, if specified, must be set to 'all'");
                    }

                    this.XHaPolicy = XHaPolicy.All;
                }

                if (match.Groups["Host"] == null || String.IsNullOrWhiteSpace(match.Groups["Host"].Value))
                {
                    throw new ArgumentException("Must specify a host in the RabbitMQ Url.");
                }

                this.Host = match.Groups["Host"].Value;

                return;
            }

            throw new ArgumentException("Failure parsing RabbitMQ connection url.");
        }

        public override string ToString()
        {
            var builder = new StringBuilder();

            builder.Append("rabbitmq://");

            // Credentials are written only when both are non-blank, so a username without a
            // password is dropped from the output.
            if (!String.IsNullOrWhiteSpace(this.Username) && !String.IsNullOrWhiteSpace(this.Password))
            {
                builder.AppendFormat("{0}:{1}@", this.Username, this.Password);
            }

            builder.Append(this.Host);

            if (this.XHaPolicy == XHaPolicy.All)
            {
                builder.Append("?x-ha-policy=all");
            }

            return builder.ToString();
        }
    }
}
