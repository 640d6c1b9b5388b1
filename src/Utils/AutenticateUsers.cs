/*
 * Keeps one HttpClient that points at the BaseURI app setting, accepts JSON, and gets a bearer
 * token when needed. Authenticate first asks EchoUser whether the service still accepts the
 * current Authorization header. Only when that check fails does it post a login request and store
 * the returned token as a default header, so later requests through Client carry it. Failures are
 * logged through Logger and returned as false instead of thrown.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using WCF_VELMERA_SolvaLia.Entidades;

namespace WCF_VELMERA_SolvaLia.Utils
{
    public class AutenticateUsers
    {
        private Type clasName = typeof(AutenticateUsers);
        private HttpClient _Client = new HttpClient();
        public HttpClient Client => _Client;
        /// <summary>
        /// Field initializers run before the constructor body, so this value is already read when
        /// the base address is built; a missing setting makes new Uri throw.
        /// </summary>
        string BaseURI = ConfigurationManager.AppSettings["BaseURI"];

        public AutenticateUsers()
        {
            _Client.BaseAddress = new Uri(BaseURI);                
            // Clearing first leaves JSON as the only accepted media type.
            _Client.DefaultRequestHeaders.Accept.Clear();
            _Client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        }

        /// <summary>
        /// Valida si el token es correcto
        /// </summary>
        /// <returns></returns>
        async Task<bool> EchoUser()
        {
            using (Logger log = new Logger(typeof(AutenticateUsers).ToString()))
            {
                try
                {
                    var res = false;
                    // The path is relative to BaseAddress and carries whatever Authorization
                    // header is currently set; there is none before the first successful login.
                    var result = await _Client.GetAsync("api/login/EchoUser");
                    if (result.IsSuccessStatusCode)
                    {
                        res = await result.Content.ReadAsAsync<bool>();
                    }
                    else
                    {
                        log.log(clasName, result.ReasonPhrase);
                    }
                    return res;
                }
                catch (Exception e)
                {
                    log.log(clasName, e.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Valida la autenticación con control de auditoria
        /// </summary>
        /// <returns></returns>
        public async Task<bool> Authenticate()
        {
            // A true echo means the stored token still works, so the login request is skipped.
            if (!await EchoUser())
            {
                using (Logger log = new Logger(clasName.ToString()))
                {
                    try
                    {
                        LoginRequest login = new LoginRequest();
                        login.UserName = "YOUR_USERNAME";
                        login.Password = "YOUR_PASSWORD";
                        var res = false;
                        var response = await _Client.PostAsJsonAsync("api/login/Authenticate", login);
                        // A non-success status throws here, so the catch logs it and returns
                        // false.
                        response.EnsureSuccessStatusCode();
                        if (response.IsSuccessStatusCode)
                        {
                            var token = await response.Content.ReadAsAsync<string>();
                            // The token goes on the shared default headers, so the next EchoUser
                            // call and all later requests use it.
                            _Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                            res = true;
                        }
                        else
                        {
                            log.log(clasName, response.ReasonPhrase);
                        }
                        return res;
                    }
                    catch (Exception e)
                    {
                        log.log(clasName, e.Message);
                        return false;
                    }
                }
            }
            else
            {
                return true;
            }
        }



    }
}
