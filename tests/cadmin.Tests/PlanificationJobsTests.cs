/*
 * Drives the planification controller of a running server over HTTP. It then waits for the
 * scheduler to run each saved planification and reads the outcome back, either through the listing
 * action or straight from the core database. Every request goes through SendAsync, which first
 * ensures an application row exists and signs in for a bearer token, so tests hold in any order on
 * the shared fixture. No job is registered for the planifications created here, so each run they
 * wait for ends in the error status, and the assertions check that recorded failure.
 */
using System.Data.SqlClient;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using melvatra.Common.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace cadmin.Tests
{
    /// J31–J35 on the running program: CAdmin planifications saved, listed, cancelled and run by
    /// Quartz through BaseJob. The CAdmin module library (a stand-in) has no job for any TYPE_JOB_ID,
    /// so a run ends with BaseJob's own error result.
    [Collection("api")]
    public class PlanificationJobsTests
    {
        private const string Route = "/api/Planification/";
        private readonly ApiFixture mFixture;

        public PlanificationJobsTests(ApiFixture _fixture)
        {
            mFixture = _fixture;
        }

        [Fact]
        public async Task J31_lists_the_planification_with_its_last_execution()
        {
            // EXEC_NOW asks for an immediate run, so no execution date is set and WaitForRunAsync
            // can start polling at once.
            Model_Planification saved = await SaveAsync(new Model_Planification { NOM_PLANIFICATION = "J31", PERIODICITE_PLANIFICATION = PERIODICITE_PLANIFICATION.UNIQUE, EXEC_NOW = true });

            Model_Planification listed = await WaitForRunAsync(saved.ID);

            Assert.Equal(NORSATEC_APPLICATION_ID.CADMIN, listed.APP_ID);
            Assert.NotNull(listed.LAST_EXECUTION_PLANIFICATION_JOB);
            Assert.NotEqual(0, listed.LAST_PLANIFICATION_JOB_ID);
            // The error status is expected because no job exists for this planification; a success
            // here would mean one had been registered.
            Assert.Equal(STATUS_PLANIFICATION.EN_ERREUR, listed.LAST_STATUS_PLANIFICATION_JOB);
            Assert.Contains("Aucun job n'est associé à la planification", listed.LAST_RESULT_PLANIFICATION_JOB);

            // Pending only: a periodic planification whose period is still to come is listed.
            Model_Planification periodic = await SaveAsync(new Model_Planification { NOM_PLANIFICATION = "J31 periodic", PERIODICITE_PLANIFICATION = PERIODICITE_PLANIFICATION.PERIODIQUE, CRON_EXPRESSION = "0 0 * * * ?", DATE_DEBUT = DateTime.Now.AddDays(1), DATE_FIN = DateTime.Now.AddDays(8) });
            // This periodic planification starts tomorrow and ends in a week, so it has not run
            // yet. The pending-only filter must still return it.
            Assert.Contains(await GetPlanificationsAsync(new { ONLY_PENDING_PLANIFICATIONS = true }), planification => planification.ID == periodic.ID);
        }

        [Fact]
        public async Task J32_lists_the_planification_among_the_quartz_jobs()
        {
            Model_Planification saved = await SaveAsync(new Model_Planification { NOM_PLANIFICATION = "J32", PERIODICITE_PLANIFICATION = PERIODICITE_PLANIFICATION.PERIODIQUE, CRON_EXPRESSION = "0 0 * * * ?" });

            JArray jobs = JArray.Parse(await GetScheduledJobsAsync());

            // The scheduler key name is PLANIFICATION_ followed by the saved ID, in group CADMIN,
            // and the description is the planification name.
            Assert.Contains(jobs, job => (string)job["key"]["name"] == $"PLANIFICATION_{saved.ID}" && (string)job["key"]["group"] == "CADMIN" && (string)job["description"] == "J32");
            // Sent through the bare client without SendAsync's token, the same route answers 401,
            // so the job listing requires sign-in.
            Assert.Equal(HttpStatusCode.Unauthorized, (await mFixture.Client.GetAsync(Route + "doGetScheduledJobs_Planification")).StatusCode);
        }

        [Fact]
        public async Task J33_saves_a_planification_that_runs_seconds_later_and_refuses_a_wrong_cron()
        {
            // Doing this here keeps that setup time out of the two seconds between building
            // DATE_EXECUTION and the save reaching the server.
            await GetPlanificationsAsync(); // installed and signed in before the clock starts
            Model_Planification saved = await SaveAsync(new Model_Planification { NOM_PLANIFICATION = "J33", PERIODICITE_PLANIFICATION = PERIODICITE_PLANIFICATION.UNIQUE, DATE_EXECUTION = DateTime.Now.AddSeconds(2), PLANIFICATION_DATAS = new Dictionary<string, object> { ["DOSSIER"] = "KERVALEC", ["JOURS"] = 30 } });
            Assert.True(saved.ID > 0);
            // Right after saving, the status is pending because the execution time is still about
            // two seconds ahead.
            Assert.Equal(STATUS_PLANIFICATION.EN_ATTENTE, saved.LAST_STATUS_PLANIFICATION_JOB);

            Model_Planification listed = await WaitForRunAsync(saved.ID);
            Assert.Equal(STATUS_PLANIFICATION.EN_ERREUR, listed.LAST_STATUS_PLANIFICATION_JOB);
            Assert.Equal("KERVALEC", listed.PLANIFICATION_DATAS["DOSSIER"]);
            // Json.NET reads JSON integers into a Dictionary<string, object> as long. So the 30
            // saved as int comes back as 30L and must be compared that way.
            Assert.Equal(30L, listed.PLANIFICATION_DATAS["JOURS"]);

            HttpResponseMessage refused = await PostAsync("doSavePlanificationJobAction_Planification", new Model_Planification { NOM_PLANIFICATION = "J33 cron", PERIODICITE_PLANIFICATION = PERIODICITE_PLANIFICATION.PERIODIQUE, CRON_EXPRESSION = "every minute" });
            // An unparsable cron expression is refused with 400, and the next check shows nothing
            // was saved.
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.DoesNotContain(await GetPlanificationsAsync(), planification => planification.NOM_PLANIFICATION == "J33 cron");
        }

        [Fact]
        public async Task J34_cancels_a_planification_which_then_never_runs()
        {
            await GetPlanificationsAsync(); // installed and signed in before the clock starts
            Model_Planification saved = await SaveAsync(new Model_Planification { NOM_PLANIFICATION = "J34", PERIODICITE_PLANIFICATION = PERIODICITE_PLANIFICATION.UNIQUE, DATE_EXECUTION = DateTime.Now.AddSeconds(3) });

            HttpResponseMessage response = await PostAsync($"doCancelPlanificationJobAction_Planification/{saved.ID}", null);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Waits one second past the three-second execution time, so a run the cancel failed to
            // stop would have started by now.
            await Task.Delay(4000);

            Model_Planification listed = (await GetPlanificationsAsync()).Single(planification => planification.ID == saved.ID);
            Assert.Equal(STATUS_PLANIFICATION.ANNULE, listed.LAST_STATUS_PLANIFICATION_JOB);
            Assert.Equal("Planification Annulée", listed.LAST_RESULT_PLANIFICATION_JOB);
            // No run is recorded for a cancelled planification, so its last job ID stays 0.
            Assert.Equal(0, listed.LAST_PLANIFICATION_JOB_ID);
            // The closing quote in the search text stops a false match on a longer ID with the
            // same prefix. For example, PLANIFICATION_12 would otherwise match when the ID is 1.
            Assert.DoesNotContain($"PLANIFICATION_{saved.ID}\"", await GetScheduledJobsAsync());
        }

        [Fact]
        public async Task J35_a_run_is_recorded_in_ABS_PLANIFICATION_JOB()
        {
            Model_Planification saved = await SaveAsync(new Model_Planification { NOM_PLANIFICATION = "J35", PERIODICITE_PLANIFICATION = PERIODICITE_PLANIFICATION.UNIQUE, EXEC_NOW = true, PLANIFICATION_DATAS = new Dictionary<string, object> { ["ALIAS"] = "ORV_COMPTA" } });
            Model_Planification listed = await WaitForRunAsync(saved.ID);

            using SqlConnection connection = new SqlConnection(mFixture.CoreConnectionString);
            connection.Open();
            using SqlCommand command = new SqlCommand("SELECT [NOM_JOB], [STATUS_JOB], [RESULT_JOB], [PLANIFICATION_ID], [APP_ID], [DATE_FIN_JOB], [JOB_PARAMS_DATAS] FROM [ABS_PLANIFICATION_JOB] WHERE [ID] = @ID", connection);
            // The last job ID from the listing is the key of the run's row in
            // ABS_PLANIFICATION_JOB.
            command.Parameters.AddWithValue("@ID", listed.LAST_PLANIFICATION_JOB_ID);
            using SqlDataReader reader = command.ExecuteReader();
            Assert.True(reader.Read());
            Assert.Equal("J35", reader["NOM_JOB"]);
            // The reader returns the column as a boxed int, so the enum is cast to int before
            // comparing; APP_ID below is handled the same way.
            Assert.Equal((int)STATUS_PLANIFICATION.EN_ERREUR, reader["STATUS_JOB"]);
            Assert.Equal(listed.LAST_RESULT_PLANIFICATION_JOB, reader["RESULT_JOB"]);
            Assert.StartsWith("Echec lors de l'execution du job: ", (string)reader["RESULT_JOB"]);
            Assert.Equal(saved.ID, reader["PLANIFICATION_ID"]);
            Assert.Equal((int)NORSATEC_APPLICATION_ID.CADMIN, reader["APP_ID"]);
            Assert.NotEqual(DBNull.Value, reader["DATE_FIN_JOB"]);
            // The parameters are stored as compact JSON, so this exact string also fixes key order
            // and spacing.
            Assert.Equal("{\"ALIAS\":\"ORV_COMPTA\"}", reader["JOB_PARAMS_DATAS"]);
        }

        /// <summary>
        /// Posts a planification and returns the server's saved copy with its new ID. The response
        /// body is the assertion message, so a refused save shows the server's reason.
        /// </summary>
        private async Task<Model_Planification> SaveAsync(Model_Planification _planification)
        {
            HttpResponseMessage response = await PostAsync("doSavePlanificationJobAction_Planification", _planification);
            string body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            return JsonConvert.DeserializeObject<Model_Planification>(body);
        }

        private async Task<List<Model_Planification>> GetPlanificationsAsync(object _query = null)
        {
            // A null query reaches PostAsync and is sent as an empty JSON object; the tests then
            // find their own planifications in the result by ID.
            HttpResponseMessage response = await PostAsync("doGetPlanificationsAction_Planification", _query);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JsonConvert.DeserializeObject<List<Model_Planification>>(await response.Content.ReadAsStringAsync());
        }

        /// The planification once its run is finished (a job recorded and no longer EN_COURS), within 10 s.
        private async Task<Model_Planification> WaitForRunAsync(int _ID)
        {
            // Forty polls 250 ms apart give the 10-second limit. A run counts as finished only
            // once a job ID is set and the status has left EN_COURS.
            for (int i = 0; i < 40; i++)
            {
                Model_Planification planification = (await GetPlanificationsAsync()).Single(p => p.ID == _ID);
                if (planification.LAST_PLANIFICATION_JOB_ID != 0 && planification.LAST_STATUS_PLANIFICATION_JOB != STATUS_PLANIFICATION.EN_COURS)
                    return planification;
                await Task.Delay(250);
            }
            // The exception names the planification ID, so a failure shows which one never ran.
            throw new TimeoutException($"Planification {_ID} did not run");
        }

        private async Task<string> GetScheduledJobsAsync()
        {
            HttpResponseMessage response = await SendAsync(new HttpRequestMessage(HttpMethod.Get, Route + "doGetScheduledJobs_Planification"));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return await response.Content.ReadAsStringAsync();
        }

        private Task<HttpResponseMessage> PostAsync(string _action, object _body)
        {
            // A null body becomes {} so every action receives JSON content with the UTF-8 JSON
            // content type.
            return SendAsync(new HttpRequestMessage(HttpMethod.Post, Route + _action)
            {
                Content = new StringContent(JsonConvert.SerializeObject(_body ?? new { }), Encoding.UTF8, "application/json")
            });
        }

        /// Signed in as the administrator, with an app row (gate G2).
        private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage _request)
        {
            // Both steps run before every request, so each test works whatever ran before it on
            // the shared fixture. A fresh token is fetched and set on this request each time.
            await mFixture.AddAppRowAsync();
            _request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await mFixture.LoginAsync());
            return await mFixture.Client.SendAsync(_request);
        }
    }
}
