using System;
using System.Linq;
using System.Data.SqlClient;
using System.Configuration;
using System.ServiceModel;
using WelviLor.ClipOperations;
using WelviLor.KeywordOperations;
using WelviLor.BookmarkOperations;
using WelviLor.RelationsOperations;
using WelviLor.MapOperations;

namespace WelviLor
{
    /// <summary>
    /// Every public operation follows one pattern. It checks the login GUID against the in-memory
    /// list, opens a fresh connection only after that check passes, and closes it in finally.
    /// Failures are logged and returned as Guid.Empty, false or an empty string instead of being
    /// passed to the client.
    /// </summary>
    public class FENNONIAContentService : IFennoniaPublicService
    {
        // Returns the database connection string from the App.Config file.
        private string GetDBConnectionString()
        {
            // Every operation that touches the database takes its connection string from this one
            // key.
            return ConfigurationManager.AppSettings["connectionString"];
        }

        // Given a username and password, this method looks up the unique UserServiceId in the database and
        // registers a login session record in the service layer so that we can verify this same user later by
        // looking up the user GUID in the Users Logged In Table in memory.
        public System.Guid LogOn( string logonId, string password )
        {
            // Guid.Empty is the single failure value. Bad credentials, a missing id and any
            // exception all return it.
            Guid userServiceId = Guid.Empty;
            SqlConnection connection = null;

            try
            {
                connection = DBConnectionHandler.OpenDBConnection( GetDBConnectionString() );

                // All of the functionality for verifying record existence has been moved to a seperate component.
                int? userDBId = null;
                // VerifyUserCredentials fills userDBId through ref. The early return still runs
                // finally, so the connection is closed.
                if( !UserManager.VerifyUserCredentials( logonId, password, ref userDBId, connection ) )
                    return System.Guid.Empty;
                else if( !userDBId.HasValue )
                    throw new System.ArgumentNullException( "The userDbId could not be confirmed by the logon process." );

                // Save the user id and login in service memory.
                userServiceId = UserManager.RegisterUserLogin( logonId, userDBId.Value );
            }
            catch( Exception ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                userServiceId = Guid.Empty;
            }
            finally
            {
                // The connection stays null if OpenDBConnection throws, so there is nothing to
                // close.
                if( connection != null )
                    DBConnectionHandler.CloseDBConnection( connection );
            }

            return userServiceId;
        }


        // This method is passed a GUID userId.  It compares this userId to a list of userIds who are currently
        // logged in and removes the entry.  This should be called when the user hits log off.  If the service ends
        // abnormally because of a crash or server shut down, all of these in-memory records of logged in users will
        // likewise be lost.
        public bool LogOff( System.Guid userId )
        {
            bool returnValue = false;

            try
            {
                // An unknown GUID returns false. No connection is needed because the login list
                // lives in memory.
                if( !UserManager.VerifyLoggedInUserRecord( userId ) )
                    returnValue = false;
                else
                {
                    // This will remove the user from the in-memory record of logged in users.
                    if( UserManager.RegisterUserLogoff( userId ) )
                        returnValue = true;
                    else
                        returnValue = false;
                }
            }
            catch( Exception ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                returnValue = false;
            }

            return returnValue;
        }


        // This method returns a list of all clips to which the specified user has access.  Access to clips is
        // granted by either: acquiring the clip through user purchase, or by user/group permission.
        public string QueryClips( System.Guid userId )
        {
            throw new System.NotImplementedException( Resources.NotImplementedInOriginal );
        }

        // This method will return all segments with relations to the specified CLIP.
        public string ClipSegments( System.Guid userId, int clipId )
        {
            throw new System.NotImplementedException( Resources.NotImplementedInOriginal );
        }

        // This method returns a specific clip to the calling object.  There is no security checking here because
        // the QueryClips method already protects the segment list.  This allows us to intermediately pass a single
        // clip to the the playback object for testing.
        public string Clip( System.Guid userId, int clipId )
        {
            string clipXml = string.Empty;
            SqlConnection connection = null;

            try
            {
                // A GUID that is not logged in returns an empty string before any connection is
                // opened.
                if( !UserManager.VerifyLoggedInUserRecord( userId ) )
                    clipXml = string.Empty;
                else
                {
                    // Open the database connection.
                    connection = DBConnectionHandler.OpenDBConnection( GetDBConnectionString() );

                    // Unlike the keyword, bookmark and map methods, no database user id is looked
                    // up here, so any logged-in user gets the clip by id alone.
                    clipXml = ClipManipulator.GetClip( clipId, connection );
                }
            }
            catch( Exception ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                clipXml = string.Empty;
            }
            finally
            {
                if( connection != null )
                    DBConnectionHandler.CloseDBConnection( connection );
            }

            return clipXml;
        }

        // This method returns the clip xml block which contains the specified segment id.
        public string ClipBySegmentId( System.Guid userId, int segmentId )
        {
            string clipXml = string.Empty;
            SqlConnection connection = null;

            try
            {
                if( !UserManager.VerifyLoggedInUserRecord( userId ) )
                    clipXml = string.Empty;
                else
                {
                    // Open the database connection.
                    connection = DBConnectionHandler.OpenDBConnection( GetDBConnectionString() );

                    // This follows the same pattern as Clip: only the login is checked, and the
                    // segment id goes straight to the query.
                    clipXml = ClipManipulator.GetClipBySegmentId( segmentId, connection );
                }
            }
            catch( Exception ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                clipXml = string.Empty;
            }
            finally
            {
                if( connection != null )
                    DBConnectionHandler.CloseDBConnection( connection );
            }

            return clipXml;
        }

        // This takes a keyword or phrase and returns a list of all segment IDs which contain all or part of that
        // string as a keyword matching that exact case.  This may throw some exceptions on output type conversion,
        // so we have to always return a valid xml document, even if it's simply an empty tags set - but we should
        // log all the errors.
        public string QuerySegmentByKeyword( System.Guid userId, string keyword )
        {
            string xmlResult = string.Empty;
            SqlConnection connection = null;

            try
            {
                if( !UserManager.VerifyLoggedInUserRecord( userId ) )
                    xmlResult = string.Empty;
                else
                {
                    int? userDBId = null;
                    // The return value is ignored. Only whether userDBId comes back with a value
                    // decides if the query runs; without one an empty string is returned.
                    UserManager.GetUserDbIdFromUserServiceId( userId, out userDBId );
                    if( userDBId.HasValue )
                    {
                        connection = DBConnectionHandler.OpenDBConnection( GetDBConnectionString() );

                        xmlResult = KeywordManipulator.QuerySegmentByKeyword( userDBId.Value, keyword, connection );
                    }
                }
            }
            catch( Exception ex )
            {
                // xmlResult is not reset here. Its only assignment is the last step of the try, so
                // it is still empty when an exception is caught.
                ErrorHandler.LogMessage( ex.Message, false );
            }
            finally
            {
                if( connection != null )
                    DBConnectionHandler.CloseDBConnection( connection );
            }

            return xmlResult;
        }

        // Gets a list of all keywords for a specific user.  We already know if a user is valid, and we should
        // already have their database ID, so we shouldn't need to verify them by GUID here.  When exceptions happen,
        // we need to return a valid XML document, however, empty, along with an inner xml text error, so we don't
        // break the clients.
        public string QueryKeywords( System.Guid userId )
        {
            string xmlResult = string.Empty;
            SqlConnection connection = null;

            try
            {
                if( !UserManager.VerifyLoggedInUserRecord( userId ) )
                    xmlResult = string.Empty;
                else
                {
                    int? userDBId = null;
                    UserManager.GetUserDbIdFromUserServiceId( userId, out userDBId );
                    // A missing database id returns the empty string, not an empty keywords
                    // document.
                    if( userDBId.HasValue )
                    {
                        connection = DBConnectionHandler.OpenDBConnection( GetDBConnectionString() );

                        xmlResult = KeywordManipulator.QueryKeywordsForUser( userDBId.Value, connection );
                    }
                }
            }
            catch( Exception ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                xmlResult = string.Empty;
            }
            finally
            {
                if( connection != null )
                    DBConnectionHandler.CloseDBConnection( connection );
            }

            return xmlResult;
        }

        // Adds a keyword string and links it to a segment id.  If the keyword is longer than 64 chars, it is
        // truncated.  The stored procedure tests for duplicate links.  We don't have to worry about duplicates
        // because the page will match what is in the database by calling QueryKeywords again, even though this may
        // return failed.
        public bool AddKeywordToSegment( System.Guid userId, int segmentId, string keyword )
        {
            bool returnValue = false;
            SqlConnection connection = null;

            try
            {
                if( !UserManager.VerifyLoggedInUserRecord( userId ) )
                    returnValue = false;
                else
                {
                    int? userDBId = null;
                    UserManager.GetUserDbIdFromUserServiceId( userId, out userDBId );
                    // False covers every failure: not logged in, no database id, a non-zero return
                    // code from the procedure, or an exception.
                    if( userDBId.HasValue )
                    {
                        connection = DBConnectionHandler.OpenDBConnection( GetDBConnectionString() );

                        returnValue = KeywordManipulator.AddKeywordToSegment( userDBId.Value, segmentId, 
                            keyword, connection );
                    }
                }
            }
            catch( Exception ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                returnValue = false;
            }
            finally
            {
                if( connection != null )
                    DBConnectionHandler.CloseDBConnection( connection );
            }

            return returnValue;
        }

        // Deletes a keyword in the database.  It cascades deletes keywords to segments on the database level.
        public bool DeleteKeyword( System.Guid userId, int keywordId )
        {
            bool returnValue = false;
            SqlConnection connection = null;

            try
            {
                if( !UserManager.VerifyLoggedInUserRecord( userId ) )
                    returnValue = false;
                else
                {
                    int? userDBId = null;
                    UserManager.GetUserDbIdFromUserServiceId( userId, out userDBId );
                    if( userDBId.HasValue )
                    {
                        connection = DBConnectionHandler.OpenDBConnection( GetDBConnectionString() );

                        // The database user id is passed along with the keyword id, and true means
                        // the procedure returned 0.
                        returnValue = KeywordManipulator.DeleteKeywordById( userDBId.Value,
                            keywordId, connection );
                    }
                }
            }
            catch( Exception ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                returnValue = false;
            }
            finally
            {
                if( connection != null )
                    DBConnectionHandler.CloseDBConnection( connection );
            }

            return returnValue;
        }


        // Add a keyword to the idea basket.  Not implemented in the original code.
        public bool AddKeywordToIdeaBasket( System.Guid userId, string keyword )
        {
            throw new NotImplementedException();
        }


        // Deletes a keyword from the idea basket.  Not implemented in the original code.
        public bool DeleteIdeaBasketKeyword( System.Guid userId, string keyword )
        {
            throw new NotImplementedException();
        }
        

        // Gets a list of bookmarks for a specific user.  We already know if a user is valid, and we should
        // already have their database ID, so we shouldn't need to verify them by GUID here.  When exceptions happen,
        // we need to return a valid XML document, however, empty, along with an inner xml text error, so we don't
        // break the clients.
        public string QueryBookmarks( System.Guid userId )
        {
            string xmlResult = string.Empty;
            SqlConnection connection = null;

            try
            {
                if( !UserManager.VerifyLoggedInUserRecord( userId ) )
                    xmlResult = string.Empty;
                else
                {
                    int? userDBId = null;
                    UserManager.GetUserDbIdFromUserServiceId( userId, out userDBId );
                    // As with keywords, a missing database id or a failed login gives an empty
                    // string rather than an empty bookmarks document.
                    if( userDBId.HasValue )
                    {
                        connection = DBConnectionHandler.OpenDBConnection( GetDBConnectionString() );

                        xmlResult = BookmarkManipulator.QueryBookmarksForUser( userDBId.Value, connection );
                    }
                }
            }
            catch( Exception ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                xmlResult = string.Empty;
            }
            finally
            {
                if( connection != null )
                    DBConnectionHandler.CloseDBConnection( connection );
            }

            return xmlResult;
        }

        // This adds a bookmark for a specific user on a specific segment so they can get back to the segment
        // easily later.  
        public bool AddBookmark( System.Guid userId, int segmentId )
        {
            bool returnValue = false;
            SqlConnection connection = null;

            try
            {
                if( !UserManager.VerifyLoggedInUserRecord( userId ) )
                    returnValue = false;
                else
                {
                    int? userDBId = null;
                    UserManager.GetUserDbIdFromUserServiceId( userId, out userDBId );
                    if( userDBId.HasValue )
                    {
                        connection = DBConnectionHandler.OpenDBConnection( GetDBConnectionString() );

                        // Adding and deleting a bookmark take the same pair of values: the
                        // database user id and the segment id.
                        returnValue = BookmarkManipulator.AddSegmentBookmark( userDBId.Value, segmentId, connection );
                    }
                }
            }
            catch( Exception ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                returnValue = false;
            }
            finally
            {
                if( connection != null )
                    DBConnectionHandler.CloseDBConnection( connection );
            }

            return returnValue;
        }

        // Deletes a specific bookmark for a specific user, given a segment id.
        public bool DeleteBookmark( System.Guid userId, int segmentId )
        {
            bool returnValue = false;
            SqlConnection connection = null;

            try
            {
                if( !UserManager.VerifyLoggedInUserRecord( userId ) )
                    returnValue = false;
                else
                {
                    int? userDBId = null;
                    UserManager.GetUserDbIdFromUserServiceId( userId, out userDBId );
                    if( userDBId.HasValue )
                    {
                        connection = DBConnectionHandler.OpenDBConnection( GetDBConnectionString() );

                        // False is returned both when the login check fails and when the delete
                        // itself fails, so callers cannot tell these apart.
                        returnValue = BookmarkManipulator.DeleteSegmentBookmark( userDBId.Value,
                            segmentId, connection );
                    }
                }
            }
            catch( Exception ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                returnValue = false;
            }
            finally
            {
                if( connection != null )
                    DBConnectionHandler.CloseDBConnection( connection );
            }

            return returnValue;
        }

        // This method gets a list of relation uids and segment ids related to the SEGMENT ID to which we are
        // passing in $SEGMENTID.  This is a one way query from a single segment id, so it only returns one half
        // of the reationship between two segments.  It does NOT return the relations from the other segment id.
        public string GetRelations( System.Guid userId, int segmentId )
        {
            string xmlResult = string.Empty;
            SqlConnection connection = null;

            try
            {
                if( !UserManager.VerifyLoggedInUserRecord( userId ) )
                    xmlResult = string.Empty;
                else
                {
                    // Relations need no database user id, so the connection is opened as soon as
                    // the login check passes.
                    connection = DBConnectionHandler.OpenDBConnection( GetDBConnectionString() );
                    xmlResult = RelationsManipulator.GetRelationsBySegmentId( segmentId, connection );
                }
            }
            catch( Exception ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                xmlResult = string.Empty;
            }
            finally
            {
                if( connection != null )
                    DBConnectionHandler.CloseDBConnection( connection );
            }

            return xmlResult;
        }

        // This method returns all segments related to a single segment.  The relationship is first determined by
        // examining the relations_table.  The related seqments are then examined by clip, descending by date.  It
        // should also be pointed out that the Clips are also returned as a hierarchy for convenience on the client.
        // They will never be duplicated, however, even if there are more than one of the same segments from a
        // single clip which are related to the parent segment.
        public string RelatedSegments( System.Guid userId, int segmentId )
        {
            string xmlResult = string.Empty;
            SqlConnection connection = null;

            try
            {
                if( !UserManager.VerifyLoggedInUserRecord( userId ) )
                    xmlResult = string.Empty;
                else
                {
                    // This follows the same pattern as GetRelations: any logged-in user can query
                    // any segment id.
                    connection = DBConnectionHandler.OpenDBConnection( GetDBConnectionString() );
                    xmlResult = RelationsManipulator.GetAllRelatedSegments( segmentId, connection );
                }
            }
            catch( Exception ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                xmlResult = string.Empty;
            }
            finally
            {
                if( connection != null )
                    DBConnectionHandler.CloseDBConnection( connection );
            }

            return xmlResult;
        }


        // This method saves the map settings for the multi slider to the database so we can load and restore the
        // slider settings and stay persistent between windows.
        public bool SaveMap( System.Guid userId, string map )
        {
            bool returnValue = false;
            SqlConnection connection = null;

            try
            {
                if( !UserManager.VerifyLoggedInUserRecord( userId ) )
                    returnValue = false;
                else
                {
                    int? userDBId = null;
                    UserManager.GetUserDbIdFromUserServiceId( userId, out userDBId );
                    if( userDBId.HasValue )
                    {
                        connection = DBConnectionHandler.OpenDBConnection( GetDBConnectionString() );

                        // The map string is passed on unchanged. This layer neither inspects nor
                        // validates its content.
                        returnValue = MapManipulator.SaveUsersMap( userDBId.Value, map,
                            connection );
                    }
                }
            }
            catch( Exception ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                returnValue = false;
            }
            finally
            {
                if( connection != null )
                    DBConnectionHandler.CloseDBConnection( connection );
            }

            return returnValue;
        }

        // This method returns an xml document containing the map settings loaded from the database for the
        // multi slider saved previously in the Save Map method.
        public string LoadMap( System.Guid userId )
        {
            string returnValue = string.Empty;
            SqlConnection connection = null;

            try
            {
                if( !UserManager.VerifyLoggedInUserRecord( userId ) )
                    returnValue = string.Empty;
                else
                {
                    int? userDBId = null;
                    UserManager.GetUserDbIdFromUserServiceId( userId, out userDBId );
                    if( userDBId.HasValue )
                    {
                        connection = DBConnectionHandler.OpenDBConnection( GetDBConnectionString() );

                        // An empty result can mean not logged in, no database id or an exception,
                        // and the response gives no way to tell them apart.
                        returnValue = MapManipulator.GetUsersMap( userDBId.Value,
                            connection );
                    }
                }
            }
            catch( Exception ex )
            {
                ErrorHandler.LogMessage( ex.Message, false );
                returnValue = string.Empty;
            }
            finally
            {
                if( connection != null )
                    DBConnectionHandler.CloseDBConnection( connection );
            }

            return returnValue;
        }

        
    }
}
