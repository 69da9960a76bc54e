-- The service's database, for PostgreSQL. Each stored procedure that the service calls is the function of the
-- same name, taking the procedure's input parameters in the order in which the code adds them. The SQL Server
-- stand-in (stubs/SqlServer) sends a function's rows back as a result set, or, where the function has a
-- return_status column, the procedure's return status and output parameters from its first row.
-- Loading it again keeps the data and replaces the functions.

CREATE TABLE IF NOT EXISTS users (
    id serial PRIMARY KEY,
    name varchar(32) NOT NULL UNIQUE,
    password varchar(13) NOT NULL
);

CREATE TABLE IF NOT EXISTS clips (
    id serial PRIMARY KEY,
    title text NOT NULL,
    author text NOT NULL,
    total_time integer NOT NULL,
    onair_date timestamp NOT NULL,
    url text NOT NULL
);

CREATE TABLE IF NOT EXISTS segments (
    id serial PRIMARY KEY,
    clip_id integer NOT NULL REFERENCES clips ON DELETE CASCADE,
    title text NOT NULL,
    description text NOT NULL,
    start_second integer NOT NULL,
    end_second integer NOT NULL,
    access_num integer NOT NULL DEFAULT 0,
    thumb_url text NOT NULL
);

-- A keyword on a segment; user_id is NULL for one that no user added.
CREATE TABLE IF NOT EXISTS keywords (
    id serial PRIMARY KEY,
    segment_id integer NOT NULL REFERENCES segments ON DELETE CASCADE,
    user_id integer REFERENCES users ON DELETE CASCADE,
    keyword varchar(64) NOT NULL
);

CREATE TABLE IF NOT EXISTS bookmarks (
    id serial PRIMARY KEY,
    segment_id integer NOT NULL REFERENCES segments ON DELETE CASCADE,
    user_id integer NOT NULL REFERENCES users ON DELETE CASCADE,
    UNIQUE (segment_id, user_id)
);

-- A relation stored from segment1_id to segment2_id. smallint reaches the service as tinyint.
CREATE TABLE IF NOT EXISTS relations (
    id serial PRIMARY KEY,
    segment1_id integer NOT NULL REFERENCES segments ON DELETE CASCADE,
    segment2_id integer NOT NULL REFERENCES segments ON DELETE CASCADE,
    relation smallint NOT NULL CHECK (relation BETWEEN 0 AND 255)
);

CREATE TABLE IF NOT EXISTS maps (
    id serial PRIMARY KEY,
    user_id integer NOT NULL REFERENCES users ON DELETE CASCADE,
    map text NOT NULL,
    insert_date timestamp NOT NULL
);

CREATE OR REPLACE FUNCTION "VerifyUserCredentials"(p_name varchar, p_password varchar,
    OUT return_status integer, OUT databaseid integer) AS $$
    SELECT CASE WHEN u.id IS NULL THEN 1 ELSE 0 END, u.id
    FROM (SELECT 1) AS one LEFT JOIN users u ON u.name = p_name AND u.password = p_password;
$$ LANGUAGE sql;

CREATE OR REPLACE FUNCTION "GetClip"(p_clip_id integer)
RETURNS TABLE (id integer, title text, author text, total_time integer, onair_date timestamp, url text) AS $$
    SELECT c.id, c.title, c.author, c.total_time, c.onair_date, c.url FROM clips c WHERE c.id = p_clip_id;
$$ LANGUAGE sql;

-- The segments' columns, the access number at ordinal 6 and the clip's on-air date at 8.
CREATE OR REPLACE VIEW segment_rows AS
    SELECT s.id, s.clip_id, s.title, s.description, s.start_second, s.end_second, s.access_num, s.thumb_url,
           c.onair_date
    FROM segments s JOIN clips c ON c.id = s.clip_id;

CREATE OR REPLACE FUNCTION "GetSegmentById"(p_segment_id integer) RETURNS SETOF segment_rows AS $$
    SELECT * FROM segment_rows WHERE id = p_segment_id;
$$ LANGUAGE sql;

CREATE OR REPLACE FUNCTION "GetSegmentsByClipId"(p_clip_id integer) RETURNS SETOF segment_rows AS $$
    SELECT * FROM segment_rows WHERE clip_id = p_clip_id ORDER BY start_second, id;
$$ LANGUAGE sql;

-- The keywords' columns, the segment's clip id at ordinal 1.
CREATE OR REPLACE VIEW keyword_rows AS
    SELECT k.id, s.clip_id, k.segment_id, k.user_id, k.keyword
    FROM keywords k JOIN segments s ON s.id = k.segment_id;

CREATE OR REPLACE FUNCTION "GetAllKeywordsForSegment"(p_segment_id integer) RETURNS SETOF keyword_rows AS $$
    SELECT * FROM keyword_rows WHERE segment_id = p_segment_id ORDER BY id;
$$ LANGUAGE sql;

CREATE OR REPLACE FUNCTION "GetKeywordsByUserId"(p_user_id integer) RETURNS SETOF keyword_rows AS $$
    SELECT * FROM keyword_rows WHERE user_id = p_user_id ORDER BY id;
$$ LANGUAGE sql;

-- The segments that hold a keyword containing the text, in exact case, each once.
CREATE OR REPLACE FUNCTION "GetSegmentIdsByKeyword"(p_keyword varchar, p_user_id integer)
RETURNS TABLE (segment_id integer) AS $$
    SELECT DISTINCT k.segment_id FROM keywords k WHERE strpos(k.keyword, p_keyword) > 0 ORDER BY k.segment_id;
$$ LANGUAGE sql;

-- 0 when added, or when the segment holds that keyword already; 1 for an unknown segment.
CREATE OR REPLACE FUNCTION "AddSegmentKeyword"(p_user_id integer, p_segment_id integer, p_keyword varchar,
    OUT return_status integer) AS $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM segments WHERE id = p_segment_id) THEN
        return_status := 1;
        RETURN;
    END IF;
    INSERT INTO keywords (segment_id, user_id, keyword)
        SELECT p_segment_id, p_user_id, p_keyword
        WHERE NOT EXISTS (SELECT 1 FROM keywords WHERE segment_id = p_segment_id AND keyword = p_keyword);
    return_status := 0;
END;
$$ LANGUAGE plpgsql;

-- 0 when the user's own keyword was deleted, 1 otherwise.
CREATE OR REPLACE FUNCTION "DeleteSegmentKeyword"(p_user_id integer, p_keyword_id integer,
    OUT return_status integer) AS $$
BEGIN
    DELETE FROM keywords WHERE id = p_keyword_id AND user_id = p_user_id;
    return_status := CASE WHEN FOUND THEN 0 ELSE 1 END;
END;
$$ LANGUAGE plpgsql;

-- The segment id at ordinal 0, the user id at 1, the segment's clip id at 2 and the bookmark id at 3.
CREATE OR REPLACE FUNCTION "GetBookmarksByUserId"(p_user_id integer)
RETURNS TABLE (segment_id integer, user_id integer, clip_id integer, id integer) AS $$
    SELECT b.segment_id, b.user_id, s.clip_id, b.id
    FROM bookmarks b JOIN segments s ON s.id = b.segment_id WHERE b.user_id = p_user_id ORDER BY b.id;
$$ LANGUAGE sql;

-- 0 when the segment is bookmarked, 1 for an unknown segment.
CREATE OR REPLACE FUNCTION "AddBookmarkForSegment"(p_user_id integer, p_segment_id integer,
    OUT return_status integer) AS $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM segments WHERE id = p_segment_id) THEN
        return_status := 1;
        RETURN;
    END IF;
    INSERT INTO bookmarks (segment_id, user_id) VALUES (p_segment_id, p_user_id) ON CONFLICT DO NOTHING;
    return_status := 0;
END;
$$ LANGUAGE plpgsql;

-- 0 when a bookmark was deleted, 1 otherwise.
CREATE OR REPLACE FUNCTION "DeleteBookMarkForSegment"(p_user_id integer, p_segment_id integer,
    OUT return_status integer) AS $$
BEGIN
    DELETE FROM bookmarks WHERE segment_id = p_segment_id AND user_id = p_user_id;
    return_status := CASE WHEN FOUND THEN 0 ELSE 1 END;
END;
$$ LANGUAGE plpgsql;

-- The relations stored from the segment, one way.
CREATE OR REPLACE FUNCTION "GetRelationsBySegmentId"(p_segment_id integer)
RETURNS TABLE (segment1_id integer, segment2_id integer, relation smallint) AS $$
    SELECT r.segment1_id, r.segment2_id, r.relation FROM relations r WHERE r.segment1_id = p_segment_id ORDER BY r.id;
$$ LANGUAGE sql;

-- The relations with the segment on either side.
CREATE OR REPLACE FUNCTION "GetRelatedSegmentsBySegmentId"(p_segment_id integer)
RETURNS TABLE (segment1_id integer, segment2_id integer, relation smallint, id integer) AS $$
    SELECT r.segment1_id, r.segment2_id, r.relation, r.id FROM relations r
    WHERE r.segment1_id = p_segment_id OR r.segment2_id = p_segment_id ORDER BY r.id;
$$ LANGUAGE sql;

-- The map that the user saved last.
CREATE OR REPLACE FUNCTION "GetMap"(p_user_id integer) RETURNS TABLE (map text) AS $$
    SELECT m.map FROM maps m WHERE m.user_id = p_user_id ORDER BY m.insert_date DESC, m.id DESC LIMIT 1;
$$ LANGUAGE sql;

CREATE OR REPLACE FUNCTION "SaveMap"(p_user_id integer, p_map text, p_insert_date timestamp,
    OUT return_status integer) AS $$
BEGIN
    INSERT INTO maps (user_id, map, insert_date) VALUES (p_user_id, p_map, p_insert_date);
    return_status := 0;
END;
$$ LANGUAGE plpgsql;
