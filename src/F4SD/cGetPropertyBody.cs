/*
 * Request body naming one table and the columns to read from it; Columns starts empty, not null.
 */
using Matrix42.WebApi.Contracts;
using Matrix42.Services.Description.Contracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;


namespace LORDALIX.F4SD
{
    public class cGetPropertyBody
    {
        public string TableName { get; set; }
        public List<string> Columns { get; set; } = new List<string>();
    }
}
