<?xml version="1.0" encoding="utf-8"?>
<!-- Artist page: <cache>\artist\NAME.xml written by CMetaBrowser.GenerateXmlFile (EPageType.ptArtist).
     pic elements are file names: the artist's and similar artists' in $cache/artist, the fans' in $cache/avatars.
     The events link is built from @name, not from eventlist: eventlist is the page's file name, in which
     NavigateToPage has already replaced '/', '?' and ':' by '_', and the events page takes its artist from its link. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" omit-xml-declaration="yes" indent="no"
              doctype-public="-//W3C//DTD HTML 4.01 Transitional//EN" doctype-system="http://www.w3.org/TR/html4/loose.dtd"/>

  <xsl:template match="/artist">
    <html>
      <head>
        <title>Artist: <xsl:value-of select="@name"/></title>
        <link rel="stylesheet" type="text/css" href="$webdir/css/lastfm.css"/>
      </head>
      <body>
        <table>
          <tr>
            <td><img src="$cache/artist/{pic}" width="64" alt=""/></td>
            <td>
              <h1><xsl:value-of select="@name"/><xsl:text> </xsl:text></h1>
              <a href="$cache/artistevents/{@name}.xml">Events</a>
            </td>
          </tr>
        </table>

        <h2>Biography</h2>
        <p><xsl:value-of select="bio"/><xsl:text> </xsl:text></p>

        <h2>Top tracks</h2>
        <xsl:if test="not(toptracks/track)"><p>None.</p></xsl:if>
        <xsl:if test="toptracks/track">
          <table>
            <xsl:for-each select="toptracks/track">
              <tr>
                <td><xsl:value-of select="rank"/>.</td>
                <td><a href="$cache/track/{/artist/@name}-a_ps_t-{name}.xml"><xsl:value-of select="name"/><xsl:text> </xsl:text></a></td>
                <td class="small">reach <xsl:value-of select="reach"/></td>
              </tr>
            </xsl:for-each>
          </table>
        </xsl:if>

        <h2>Similar artists</h2>
        <xsl:if test="not(similiarartists/similiarartist)"><p>None.</p></xsl:if>
        <xsl:if test="similiarartists/similiarartist">
          <table>
            <xsl:for-each select="similiarartists/similiarartist">
              <tr>
                <td><a href="$cache/artist/{name}.xml"><img src="$cache/artist/{pic}" width="32" alt=""/><xsl:text> </xsl:text><xsl:value-of select="name"/></a></td>
              </tr>
            </xsl:for-each>
          </table>
        </xsl:if>

        <h2>Top fans</h2>
        <xsl:if test="not(topfans/fan)"><p>None.</p></xsl:if>
        <xsl:if test="topfans/fan">
          <table>
            <xsl:for-each select="topfans/fan">
              <tr>
                <td><a href="$cache/user/{name}.xml"><img src="$cache/avatars/{pic}" width="32" alt=""/><xsl:text> </xsl:text><xsl:value-of select="name"/></a></td>
              </tr>
            </xsl:for-each>
          </table>
        </xsl:if>

        <h2>Tags</h2>
        <p>
          <xsl:if test="not(tags/tag)">None.</xsl:if>
          <xsl:for-each select="tags/tag">
            <xsl:value-of select="name"/>
            <span class="small"> (<xsl:value-of select="count"/>)</span>
            <xsl:if test="position() != last()">, </xsl:if>
          </xsl:for-each>
        </p>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
