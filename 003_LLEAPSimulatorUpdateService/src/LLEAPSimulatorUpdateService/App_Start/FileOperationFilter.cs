/*
 * Adjusts the generated Swagger description so that the two upload operations show a required
 * multipart file field. Swashbuckle calls Apply once for each operation, and the operation is
 * chosen by a case-insensitive substring match on its operationId. For a matching operation, the
 * last generated parameter is swapped for a formData parameter named manifestFile or payloadFile,
 * and multipart/form-data is added to the content types the operation consumes.
 */
using System;
using System.Linq;
using System.Web.Http.Description;
using Swashbuckle.Swagger;

namespace LLEAPSimulatorUpdateService.App_Start
{
    public class FileOperationFilter : IOperationFilter
    {
        public void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription)
        {
            if (operation.operationId.ToLower().Contains("uploadmanifest"))
            {
                // remove last parameter passed
                operation.parameters.RemoveAt((operation.parameters.Count) - 1);

                // fix last parameter
                operation.parameters.Add(new Parameter
                {

                    name = "manifestFile",
                    @in = "formData",
                    description = "Manifest describing the payload",
                    required = true
                });
                // The type "file", together with in "formData", is what Swagger 2.0 uses to
                // describe an uploaded file, so the UI shows a file picker for this field.
                operation.parameters[operation.parameters.Count - 1].type = "file";

                operation.consumes.Add("multipart/form-data");
            }

            if (operation.operationId.ToLower().Contains("uploadpayload"))
            {
                // remove last parameter passed
                operation.parameters.RemoveAt((operation.parameters.Count) - 1);

                // fix last parameter
                operation.parameters.Add(new Parameter
                {

                    name = "payloadFile",
                    @in = "formData",
                    description = "Installer file. Must match a previously uploaded manifest for the module",
                    required = true
                });
                // Set on the parameter that was just appended, which is now the last item in the
                // list.
                operation.parameters[operation.parameters.Count - 1].type = "file";
                operation.consumes.Add("multipart/form-data");
                
            }
        }
    }
}
