/*
 * Answers every request with status 501 and a fixed not-implemented message, while still counting
 * usage in its own class-wide counter, apart from other dispatchers.
 */
using System;
using System.Web;
using System.Web.SessionState;
namespace com{
	namespace belrabex{
		namespace servlet{
				class SwfRenderDispatcher:Dispatcher{
					
					
					private static int counter=0;
					
					private static long firstRequestTimestamp=System.DateTime.Now.Ticks;
					
					
					public SwfRenderDispatcher():base(){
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
					
					override public void dispatch(HttpRequest request,HttpResponse response,HttpSessionState session){
						
						countUsage();
						
						response.StatusCode=501;
						// The message is stored in the inherited errorDescription field and then
						// written as the body.
						errorDescription="SWF render is not implemented yet as ASP.NET service.";
						
						response.Write(errorDescription);
					}
					
				}
		}
	}
}
