/*
 * Waiting in the tests that run against the stand-in: for a condition to hold, and for a report
 * pushed on the stand-in to show (the MQTT subscription comes up after linking, so the report is
 * pushed again until it shows). Each gives up after five seconds.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using YoLinkCloud;

static class Until
{
	// wait - until done holds
	public static void wait(Func<bool> done, [CallerArgumentExpression("done")] string what = null)
	{
		for (DateTime end = DateTime.UtcNow.AddSeconds(5); !done(); Thread.Sleep(50))
			Assert.True(DateTime.UtcNow < end, "timed out: " + what);
	}

	// push - report data for device id on server until done holds
	public static void push(YoLinkCloudServer server, string id, string data, Func<bool> done, [CallerArgumentExpression("done")] string what = null)
	{
		for (DateTime end = DateTime.UtcNow.AddSeconds(5); ; )
		{
			server.Report(id, "Report", JObject.Parse(data));
			for (int i = 0; i < 5 && !done(); i++) Thread.Sleep(50);
			if (done()) return;
			Assert.True(DateTime.UtcNow < end, "timed out: " + what);
		}
	}
}
