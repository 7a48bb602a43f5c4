<?xml version="1.0" encoding="utf-8"?>
<!-- Track page: <cache>\track\ARTIST-a_ps_t-TITLE.xml written by CMetaBrowser.GenerateXmlFile (EPageType.ptTrack).
     A fan's pic is a full path (or the bare name generic.png in low bandwidth mode, meaning $cache/avatars).
     A similar track's artist is plain text (it is often the page's own artist, linked once at the top). -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" omit-xml-declaration="yes" indent="no"
              doctype-public="-//W3C//DTD HTML 4.01 Transitional//EN" doctype-system="http://www.w3.org/TR/html4/loose.dtd"/>

  <!-- An image the writer gives either as a full path or as a bare file name in $cache/FOLDER. -->
  <xsl:template name="imgsrc">
    <xsl:param name="path"/>
    <xsl:param name="folder"/>
    <xsl:choose>
      <xsl:when test="contains($path, '/') or contains($path, '\')"><xsl:value-of select="$path"/></xsl:when>
      <xsl:otherwise>$cache/<xsl:value-of select="$folder"/>/<xsl:value-of select="$path"/></xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template match="/track">
    <html>
      <head>
        <title>Track: <xsl:value-of select="@title"/></title>
        <link rel="stylesheet" type="text/css" href="$webdir/css/lastfm.css"/>
      </head>
      <body>
        <h1><xsl:value-of select="@title"/><xsl:text> </xsl:text></h1>
        <p>by <a href="$cache/artist/{@artist}.xml"><xsl:value-of select="@artist"/><xsl:text> </xsl:text></a></p>

        <h2>Similar tracks</h2>
        <xsl:if test="not(similiartracks/similiartrack)"><p>None.</p></xsl:if>
        <xsl:if test="similiartracks/similiartrack">
          <table>
            <xsl:for-each select="similiartracks/similiartrack">
              <tr>
                <td>
                  <a href="$cache/track/{artist}-a_ps_t-{name}.xml"><xsl:value-of select="name"/><xsl:text> </xsl:text></a>
                  <xsl:text> by </xsl:text>
                  <xsl:value-of select="artist"/>
                </td>
                <td class="small">match <xsl:value-of select="match"/></td>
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
                <td>
                  <a href="$cache/user/{name}.xml">
                    <img width="32" alt="">
                      <xsl:attribute name="src">
                        <xsl:call-template name="imgsrc">
                          <xsl:with-param name="path" select="pic"/>
                          <xsl:with-param name="folder" select="'avatars'"/>
                        </xsl:call-template>
                      </xsl:attribute>
                    </img>
                    <xsl:text> </xsl:text><xsl:value-of select="name"/>
                  </a>
                </td>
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
