/*
 * Serves a file from the application's resources folder, named by the request's "file" parameter,
 * as UTF-8 plain text through the inherited response helpers. Each dispatch call bumps a counter
 * shared by all instances, and the first-request time reported is when the class was statically
 * initialized.
 */
using System;
using com.belrabex.system;
using System.Web;
using System.Web.SessionState;
namespace com{
	namespace belrabex{
		namespace servlet{
				class ResourceDispatcher:Dispatcher{
					
					private static int counter=0;
					
					private static long firstRequestTimestamp=System.DateTime.Now.Ticks;
					
					public ResourceDispatcher():base(){
					}
					
					public override void countUsage(){
						counter++;
					}
					
					public override long getFirstRequestTimestamp(){
						return firstRequestTimestamp;
					}
					
					public override int getUsageCounter(){
						return counter;
					}
					
					/*
						Sends the requested resource file as plain text

						@param request the object that contains full request info
					*/
					override public void dispatch(HttpRequest request,HttpResponse response,HttpSessionState session){
						
						countUsage();
						
						string configurationFileName=request["file"];
						
						// A missing or empty "file" parameter ends the request with an exception
						// before any path is mapped.
						if(configurationFileName==null||configurationFileName.Length==0){
							throw new Exception("Mandatory parameter \"resourceFilePath\" missing.");
						}
						
						// Names holding a parent-directory segment are refused before mapping.
						if(configurationFileName.IndexOf("..")>=0){
							throw new Exception("Resource not found.");
						}
						
						// read resource file and print the contents

						try {
							
							string filename = request.MapPath("resources/"+configurationFileName);
							string configurationContents=Storage.loadFile(filename);
							
							string responseMimeType="text/plain; charset=UTF-8";
							response.ContentType=responseMimeType;
							
							// A null result from Storage.loadFile is treated as a missing file and
							// gets status 501 with a short message.
							if(configurationContents!=null) {
								sendResponse(request,response,configurationContents);
							}
							else{
								
								setStatus(request,response,501);
								
								sendResponse(request,response,"Resource not found.");
							}
						}
						catch(System.Exception e) {
							throw e;
						}
					}
				}
		}
	}
}
