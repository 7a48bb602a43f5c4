<?xml version="1.0" encoding="utf-8"?>
<!-- Event list: <cache>\eventlists\USER.xml (EPageType.ptEventListUser) and <cache>\artistevents\ARTIST.xml
     (EPageType.ptEventListArtist) written by CMetaBrowser.GenerateXmlFile. otheruser is 0 when the list is
     the current user's own, 1 otherwise (always 1 for an artist). -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" omit-xml-declaration="yes" indent="no"
              doctype-public="-//W3C//DTD HTML 4.01 Transitional//EN" doctype-system="http://www.w3.org/TR/html4/loose.dtd"/>

  <!-- status: 0 attending, 1 maybe, 2 not attending (the values CMetaBrowser.ChangeEventAttandance sends);
       -1 where the web service gives none (artist events). -->
  <xsl:template name="status">
    <xsl:param name="value"/>
    <xsl:choose>
      <xsl:when test="$value = '0'">attending</xsl:when>
      <xsl:when test="$value = '1'">maybe attending</xsl:when>
      <xsl:when test="$value = '2'">not attending</xsl:when>
      <xsl:otherwise>not known</xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <!-- The three commands; the text after the second colon is what ChangeEventAttandance takes. -->
  <xsl:template name="commands">
    <xsl:param name="id"/>
    <a href="#*Attend:{$id}:I will attend">I will attend</a> |
    <a href="#*Attend:{$id}:Maybe I will attend">Maybe I will attend</a> |
    <a href="#*Attend:{$id}:I won't attend">I won't attend</a>
  </xsl:template>

  <xsl:template match="venue">
    <xsl:value-of select="name"/><br/>
    <xsl:if test="street != ''"><xsl:value-of select="street"/><br/></xsl:if>
    <xsl:value-of select="city"/>
    <xsl:if test="city != '' and country != ''">, </xsl:if>
    <xsl:value-of select="country"/>
    <xsl:if test="coordinate != ''"><br/><span class="small">Coordinates: <xsl:value-of select="coordinate"/></span></xsl:if>
  </xsl:template>

  <xsl:template match="/events">
    <html>
      <head>
        <title>Events of <xsl:value-of select="@events-of"/></title>
        <link rel="stylesheet" type="text/css" href="$webdir/css/lastfm.css"/>
      </head>
      <body>
        <h1>
          <xsl:choose>
            <xsl:when test="@otheruser = '0'">Your events (<xsl:value-of select="@events-of"/>)</xsl:when>
            <xsl:otherwise>Events of <xsl:value-of select="@events-of"/></xsl:otherwise>
          </xsl:choose>
        </h1>
        <xsl:if test="not(event)"><p>No events.</p></xsl:if>
        <xsl:if test="event">
          <table>
            <xsl:for-each select="event">
              <tr>
                <td class="status"><xsl:value-of select="day"/><xsl:text> </xsl:text><xsl:value-of select="month"/></td>
                <td>
                  <a href="$cache/events/{@id}.xml"><xsl:value-of select="title"/><xsl:text> </xsl:text></a><br/>
                  <xsl:apply-templates select="venue"/><br/>
                  <xsl:value-of select="attendance"/> attending<br/>
                  Attendance status<xsl:if test="/events/@otheruser = '0'"> (yours)</xsl:if>:
                  <span class="status"><xsl:call-template name="status"><xsl:with-param name="value" select="status"/></xsl:call-template></span><br/>
                  <xsl:call-template name="commands"><xsl:with-param name="id" select="@id"/></xsl:call-template>
                  <br/><br/>
                </td>
              </tr>
            </xsl:for-each>
          </table>
        </xsl:if>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
